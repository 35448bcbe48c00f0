using System.Data.Common;

namespace Sage.Data.AOF
{
    /// <summary>
    ///   Represents the method that handles the RowUpdating event of a data adapter.
    /// </summary>
    public delegate void RowUpdatingHandler(object sender, RowUpdatingEventArgs e);

    /// <summary>
    ///   Represents the method that handles the RowUpdated event of a data adapter.
    /// </summary>
    public delegate void RowUpdatedHandler(object sender, RowUpdatedEventArgs e);

    /// <summary>
    ///   A provider that raises an event before and after each row it sends to the database.
    /// </summary>
    public interface ISupportUpdateNotification
    {
        event RowUpdatingHandler RowUpdating;

        event RowUpdatedHandler RowUpdated;
    }
}
