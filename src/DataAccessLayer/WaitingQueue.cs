using System.Collections.Generic;

namespace DataAccessLayer
{
    /// <summary>
    /// First-in, first-out list of work waiting for the database. Callers lock it themselves.
    /// </summary>
    public class WaitingQueue<T> : Queue<T>
    {
    }
}
