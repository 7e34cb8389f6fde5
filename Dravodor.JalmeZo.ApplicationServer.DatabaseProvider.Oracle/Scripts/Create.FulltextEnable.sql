-- The full-text index on string values (Oracle Text), queried with CONTAINS(VALUE, ...).
CREATE INDEX IX_STRING_DATA_FULLTEXT ON STRING_DATA (VALUE) INDEXTYPE IS CTXSYS.CONTEXT;
