-- The JalmeZo package: schema checks and the BLOB locators of binary streams.
CREATE OR REPLACE PACKAGE JalmeZo AS
  TYPE OIDArray IS TABLE OF CHAR(40) INDEX BY BINARY_INTEGER;
  PROCEDURE Validate;
  FUNCTION GetSchemaVersion(Reserved IN NUMBER) RETURN NVARCHAR2;
  FUNCTION UpdateObjectPropertyBLOB(ObjectID IN NUMBER, TagID IN NUMBER, UserID IN NUMBER, CreateIfNotExist IN NUMBER) RETURN SYS_REFCURSOR;
  FUNCTION UpdateObjectPropertiesBLOB(OIDs IN OIDArray, TagID IN NUMBER, UserID IN NUMBER, CreateIfNotExist IN NUMBER) RETURN SYS_REFCURSOR;
END JalmeZo;
/
CREATE OR REPLACE PACKAGE BODY JalmeZo AS
  -- Succeeds once the package compiles.
  PROCEDURE Validate IS
  BEGIN
    NULL;
  END Validate;

  -- The hash of the provider's scripts when this schema was created.
  FUNCTION GetSchemaVersion(Reserved IN NUMBER) RETURN NVARCHAR2 IS
  BEGIN
    RETURN '%AssemblyName%';
  END GetSchemaVersion;

  -- Creates the empty BLOB when asked and missing; returns VALUE, the position 1, and twice
  -- whether the row existed before the call.
  FUNCTION UpdateObjectPropertyBLOB(ObjectID IN NUMBER, TagID IN NUMBER, UserID IN NUMBER, CreateIfNotExist IN NUMBER) RETURN SYS_REFCURSOR IS
    Result SYS_REFCURSOR;
    Existed NUMBER;
  BEGIN
    SELECT COUNT(*) INTO Existed FROM BLOB_DATA WHERE OBJECTS_ID = ObjectID AND TAGID = TagID AND OBJECTS_USER_ID = UserID;
    IF Existed = 0 AND CreateIfNotExist <> 0 THEN
      INSERT INTO BLOB_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES (SQ_BLOB_DATA.NEXTVAL, ObjectID, TagID, UserID, EMPTY_BLOB());
    END IF;
    OPEN Result FOR SELECT VALUE, 1, SIGN(Existed), SIGN(Existed) FROM BLOB_DATA WHERE OBJECTS_ID = ObjectID AND TAGID = TagID AND OBJECTS_USER_ID = UserID FOR UPDATE;
    RETURN Result;
  END UpdateObjectPropertyBLOB;

  -- The same for each object of the array; the second column is the object's position (from 1).
  FUNCTION UpdateObjectPropertiesBLOB(OIDs IN OIDArray, TagID IN NUMBER, UserID IN NUMBER, CreateIfNotExist IN NUMBER) RETURN SYS_REFCURSOR IS
    Result SYS_REFCURSOR;
  BEGIN
    IF CreateIfNotExist <> 0 THEN
      FOR I IN 1 .. OIDs.COUNT LOOP
        INSERT INTO BLOB_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE)
          SELECT SQ_BLOB_DATA.NEXTVAL, O.ID, TagID, UserID, EMPTY_BLOB() FROM OBJECTS O
          WHERE O.OID = OIDs(I) AND NOT EXISTS (SELECT 1 FROM BLOB_DATA B WHERE B.OBJECTS_ID = O.ID AND B.TAGID = TagID AND B.OBJECTS_USER_ID = UserID);
      END LOOP;
    END IF;
    OPEN Result FOR
      SELECT B.VALUE, K.IDX, 1, 1 FROM (SELECT ROWNUM IDX, COLUMN_VALUE OID FROM TABLE(OIDs)) K
      JOIN OBJECTS O ON O.OID = K.OID
      JOIN BLOB_DATA B ON B.OBJECTS_ID = O.ID AND B.TAGID = TagID AND B.OBJECTS_USER_ID = UserID
      ORDER BY K.IDX FOR UPDATE OF B.VALUE;
    RETURN Result;
  END UpdateObjectPropertiesBLOB;
END JalmeZo;
/
