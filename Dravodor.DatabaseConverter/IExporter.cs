/*
 * Declares an exporter's calls, one for each data kind: objects, relations, primitive value types,
 * strings, blobs and ACLs. Only the blob call takes a flag.
 */
namespace Dravodor.DatabaseConverter
{
    /// <summary>
    /// Интерфейс экспортера.
    /// </summary>
    public interface IExporter
    {
        void ExportObject();
        void ExportRelation();
        void ExportBool();
        void ExportInt();
        void ExportFloat();
        void ExportCurrency();
        void ExportShort();
        void ExportInt64();
        void ExportFiletime();
        void ExportDouble();
        void ExportString();
        void ExportBlob(bool ignoreBodyTag);
        void ExportAcl();
    }
}
