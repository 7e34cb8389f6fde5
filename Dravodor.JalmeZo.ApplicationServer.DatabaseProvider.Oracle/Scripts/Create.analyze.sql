-- Gathers the optimizer statistics of the schema's tables.
EXEC DBMS_STATS.GATHER_SCHEMA_STATS(USER);
