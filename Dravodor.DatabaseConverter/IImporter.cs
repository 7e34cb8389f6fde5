/*
 * Declares the importer contract that ProgressPage drives: creating the database or its tables,
 * dropping tables, uploading each table kind, then fixing sequences. Implementations are
 * disposable, so callers wrap them in using blocks.
 */
using System;

namespace Dravodor.DatabaseConverter
{
    /// <summary>
    /// Интерфейс импортера.
    /// </summary>
    public interface IImporter : IDisposable
    {
        void CreateDataBase();
        void CreateTables();
        void DropTables();

        void UploadRELATION();
        void UploadObjects();
        void UploadSTRING();
        void UploadBOOL();
        void UploadCURRENCY();
        void UploadDOUBLE();
        void UploadFILETIME();
        void UploadFLOAT();
        void UploadINT();
        void UploadINT64();
        void UploadSHORT();
        void UploadACL();

        void UploadBLOB();
        void UploadSTREAM();

        void FixSequences();
    }
}
