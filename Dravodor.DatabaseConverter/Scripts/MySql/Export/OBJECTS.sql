-- Ordered by ID, so the root object (ID 0) comes first.
SELECT ID, OID FROM OBJECTS ORDER BY ID
