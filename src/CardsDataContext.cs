using System;
using System.Data.Linq;

namespace CardsWithMe
{
    /// <summary>
    /// LINQ to SQL context over the isolated-storage database file given in ConnectionString.
    /// </summary>
    public class CardsDataContext : DataContext
    {
        // Specify the connection string as a static.
        public static readonly string ConnectionString = "Data Source = 'isostore:/cwm.sdf'; Max Database Size = 256; Max Buffer Size = 2560;";
 
        // Pass the connection string to the base class.
        public CardsDataContext(string connectionString) : base(connectionString) {
            D.Func();
        }

        // All the cards that can be in the local database instance.
        public Table<Card> Cards;
    }
}
