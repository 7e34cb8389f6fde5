-- Numbers come out as text, with a decimal point whatever the client's culture.
SELECT ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, CAST(VALUE AS CHAR) FROM DOUBLE_DATA ORDER BY ID
