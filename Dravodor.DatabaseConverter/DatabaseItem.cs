/*
 * Pairs a display name with a DatabaseType tag. Three shared instances cover MSSQL, MySql and
 * Oracle, and ToString returns the name, so formatting an item as text shows that name.
 */
namespace Dravodor.DatabaseConverter
{
    public class DatabaseItem
    {
        /// <summary>
        /// The shared instances have public setters, so changing one changes it for every user.
        /// </summary>
        public static readonly DatabaseItem MSSQL = new DatabaseItem { Name = "MSSQL", Tag = DatabaseType.MSSQL };
        public static readonly DatabaseItem MySQL = new DatabaseItem { Name = "MySql", Tag = DatabaseType.MySql };
        public static readonly DatabaseItem Oracle = new DatabaseItem { Name = "Oracle", Tag = DatabaseType.Oracle };

        public DatabaseType Tag { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
