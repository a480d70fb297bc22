/*
 * Keeps the ACTION_LOG table of link actions. It adds one update row per call for a link, reports
 * whether the table has any rows, deletes update rows whose LINK_ID no longer exists in LINK, and
 * can empty the table. All work goes through the shared Db object, and only the pruning runs
 * inside an explicit transaction.
 */
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design
{
    static class ActionLog
    {
        /// <summary>
        /// Value stored in LOG_ACTION for update rows. LinkUpdated writes it and CleanUp filters on
        /// it, so both must use the same value.
        /// </summary>
        private const int ActionUpdate = 1;

        public static bool IsEmpty
        {
            get
            {
                return !Db.HasAny("select LOG_ID from ACTION_LOG");
            }
        }

        /// <summary>
        /// Remove useless entries from ACTION_LOG
        /// </summary>
        public static void CleanUp()
        {
            // The transaction makes the pruning all-or-nothing: either every orphaned row is
            // deleted or none is.
            Db.BeginTrans();
            try
            {
                // An updatable recordset is needed so the current row can be deleted while
                // iterating. Rows whose LOG_ACTION is anything other than the update value are
                // never looked at.
                using (var ars = Db.Update("select * from ACTION_LOG where LOG_ACTION = " + ActionUpdate.ToString()))
                {
                    while (!ars.EOF)
                    {
                        // Forward-only lookup of the row's link; an empty result (EOF) means the
                        // link is gone and the log row is orphaned.
                        using (var frs = Db.Forward("select LINK_ID from LINK where LINK_ID = " + ars.Int("LINK_ID").ToString(), false))
                        {
                            if (frs.EOF)
                            {
                                ars.Delete();
                            }
                        }
                        ars.MoveNext();
                    }
                }
                Db.CommitTrans();
            }
            catch (Exception)
            {
                // A failure on any row undoes the deletions already made before the exception is
                // rethrown.
                Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Remove all entries from ACTION_LOG
        /// </summary>
        public static void RemoveAll()
        {
            Db.Exec("delete from ACTION_LOG");
        }

        public static void LinkUpdated(int linkId)
        {
            Db.Exec("insert into ACTION_LOG (LOG_ACTION, LINK_ID, LOG_DELETE) values (" + ActionUpdate.ToString() + "," + linkId.ToString() + ", 0)");
        }
    }
}
