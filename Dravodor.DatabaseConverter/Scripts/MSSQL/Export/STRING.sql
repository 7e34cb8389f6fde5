-- The value is quoted with " and its backslashes and quotes are escaped with \.
SELECT ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, '"' + REPLACE(REPLACE(VALUE, '\', '\\'), '"', '\"') + '"' FROM STRING_DATA ORDER BY ID
