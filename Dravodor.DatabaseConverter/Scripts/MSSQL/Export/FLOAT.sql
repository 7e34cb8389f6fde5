-- Numbers come out as text, with a decimal point whatever the client's culture.
SELECT ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, CONVERT(VARCHAR(40), CAST(VALUE AS FLOAT), 3) FROM FLOAT_DATA ORDER BY ID
