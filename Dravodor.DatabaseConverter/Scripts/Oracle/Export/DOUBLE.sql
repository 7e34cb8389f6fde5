-- Numbers come out as text, with a decimal point whatever the client's culture.
SELECT ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, TO_CHAR(VALUE, 'TM9', 'NLS_NUMERIC_CHARACTERS=''.,''') FROM DOUBLE_DATA ORDER BY ID
