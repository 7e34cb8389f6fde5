namespace Dravodor.DatabaseConverter {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически генератором классов StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen,
    // передав параметр /str=csharp или повторно создайте проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dravodor.DatabaseConverter.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Data Source={0};Initial Catalog={1};Integrated Security=False;Persist Security Info=False;User ID={2};Password={3}.
        /// </summary>
        internal static string BaseMSSQLConnectionString {
            get {
                return ResourceManager.GetString("BaseMSSQLConnectionString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Server={0};Database={1};Uid={2};Pwd={3};Allow Zero Datetime=True.
        /// </summary>
        internal static string BaseMySQLConnectionString {
            get {
                return ResourceManager.GetString("BaseMySQLConnectionString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на User Id={0};Password={1};Data Source={2}.
        /// </summary>
        internal static string BaseOracleConnectionString {
            get {
                return ResourceManager.GetString("BaseOracleConnectionString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Очистка таблиц выполнена.
        /// </summary>
        internal static string ClearingTablesDone {
            get {
                return ResourceManager.GetString("ClearingTablesDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выполняется очистка таблиц.
        /// </summary>
        internal static string ClearingTablesText {
            get {
                return ResourceManager.GetString("ClearingTablesText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Строка подключения к базе данных.
        /// </summary>
        internal static string ConnectionStringToMSSQLText {
            get {
                return ResourceManager.GetString("ConnectionStringToMSSQLText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Строка подключения к базе данных.
        /// </summary>
        internal static string ConnectionStringToMySqlText {
            get {
                return ResourceManager.GetString("ConnectionStringToMySqlText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Строка подключения к базе данных.
        /// </summary>
        internal static string ConnectionStringToOracleText {
            get {
                return ResourceManager.GetString("ConnectionStringToOracleText", resourceCulture);
            }
        }
        
        internal static string ConnectionStringToServerText {
            get {
                return ResourceManager.GetString("ConnectionStringToServerText", resourceCulture);
            }
        }
        
        internal static string ConversionFromToText {
            get {
                return ResourceManager.GetString("ConversionFromToText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Couldn&apos;t connect to source database..
        /// </summary>
        internal static string CouldNotConnectToSourceError {
            get {
                return ResourceManager.GetString("CouldNotConnectToSourceError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Couldn&apos;t connect to target server..
        /// </summary>
        internal static string CouldNotConnectToTargetServerError {
            get {
                return ResourceManager.GetString("CouldNotConnectToTargetServerError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Создание базы данных.
        /// </summary>
        internal static string CreatingDataBase {
            get {
                return ResourceManager.GetString("CreatingDataBase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Создание базы данных выполнено.
        /// </summary>
        internal static string CreatingDataBaseDone {
            get {
                return ResourceManager.GetString("CreatingDataBaseDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Создание таблиц выполнено.
        /// </summary>
        internal static string CreatingTablesDone {
            get {
                return ResourceManager.GetString("CreatingTablesDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выполняется создание таблиц.
        /// </summary>
        internal static string CreatingTablesText {
            get {
                return ResourceManager.GetString("CreatingTablesText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Database creation.
        /// </summary>
        internal static string DatabaseCreationText {
            get {
                return ResourceManager.GetString("DatabaseCreationText", resourceCulture);
            }
        }
        
        internal static string DeletingTemporaryFilesText {
            get {
                return ResourceManager.GetString("DeletingTemporaryFilesText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Данный мастер поможет Вам экспортировать или импортировать базу данных.
        /// </summary>
        internal static string DescriptionAction {
            get {
                return ResourceManager.GetString("DescriptionAction", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Export completed.
        /// </summary>
        internal static string ExportFinishedText {
            get {
                return ResourceManager.GetString("ExportFinishedText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Export database.
        /// </summary>
        internal static string ExportStartedText {
            get {
                return ResourceManager.GetString("ExportStartedText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Exporting table.
        /// </summary>
        internal static string ExportTableText {
            get {
                return ResourceManager.GetString("ExportTableText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Couldn&apos;t connect to server..
        /// </summary>
        internal static string FailedConnectToMySQL {
            get {
                return ResourceManager.GetString("FailedConnectToMySQL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выполняется установка последовательностей.
        /// </summary>
        internal static string FixingSequencesText {
            get {
                return ResourceManager.GetString("FixingSequencesText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Import completed.
        /// </summary>
        internal static string ImportFinishedText {
            get {
                return ResourceManager.GetString("ImportFinishedText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Import database.
        /// </summary>
        internal static string ImportStartedText {
            get {
                return ResourceManager.GetString("ImportStartedText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Importing table.
        /// </summary>
        internal static string ImportTableText {
            get {
                return ResourceManager.GetString("ImportTableText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Importing table: {0}, {1} rows.
        /// </summary>
        internal static string ImportTableWithCount {
            get {
                return ResourceManager.GetString("ImportTableWithCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованный ресурс типа System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap install_banner {
            get {
                object obj = ResourceManager.GetObject("install_banner", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Ищет локализованный ресурс типа System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap Side_banner {
            get {
                object obj = ResourceManager.GetObject("Side_banner", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Starting export table: {0}.
        /// </summary>
        internal static string StartingExportTable {
            get {
                return ResourceManager.GetString("StartingExportTable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Total number of rows in the table {0} for export: {1}.
        /// </summary>
        internal static string TableRecordsTotalForExport {
            get {
                return ResourceManager.GetString("TableRecordsTotalForExport", resourceCulture);
            }
        }
    }
}
