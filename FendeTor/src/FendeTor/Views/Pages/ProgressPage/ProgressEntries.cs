/*
 * Tracks progress rows keyed by package id and action family. Begin methods create or reuse a row,
 * Report methods forward a percentage to it, and Complete methods remove it. Report and Complete
 * ignore package ids that have no matching row. Items holds every live row, and Visible is rebuilt
 * from Items after each add or removal so it shows only the newest VisibleRows of them.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace FendeTor.Views.Pages.ProgressPage
{
    public sealed class ProgressEntries
    {
        /// <summary>
        /// Only the most recent row is mirrored into Visible.
        /// </summary>
        public const int VisibleRows = 1;
        public ObservableCollection<ProgressEntry> Items { get; } = new ObservableCollection<ProgressEntry>();
        public ObservableCollection<ProgressEntry> Visible { get; } = new ObservableCollection<ProgressEntry>();

        public ProgressEntry BeginCache(string packageId, ActionType action, string description)
        {
            // Stores the specific cache action on the row but looks it up under the Caching
            // family, so later cache steps for the same package that match that family reuse the
            // row.
            return Begin(packageId, action, ActionType.Caching, description);
        }

        public ProgressEntry BeginExecute(string packageId, string description)
        {
            return Begin(packageId, ActionType.Execute, ActionType.Execute, description);
        }

        public void ReportCache(string packageId, int percent) // Display row progress
        {
            Find(packageId, ActionType.Caching)?.Report(percent);
        }

        public void ReportExecute(string packageId, int percent) // Display row progress
        {
            Find(packageId, ActionType.Execute)?.Report(percent);
        }

        public void CompleteCache(string packageId)
        {
            Remove(Find(packageId, ActionType.Caching));
        }

        public void CompleteExecute(string packageId)
        {
            Remove(Find(packageId, ActionType.Execute));
        }

        private ProgressEntry Begin(string packageId, ActionType action, ActionType family, string description)
        {
            // Reuse an existing row of the same package and family.
            ProgressEntry row = Find(packageId, family);
            // For BeginCache("A", Download, "d1") then BeginCache("A", Extract, "d2"), the second
            // call finds the same row, switches it to Extract, clears it back to indeterminate
            // text and sets the description to d2. Repeating the same action keeps the reported
            // percentage.
            if (row == null)
            {
                row = new ProgressEntry
                {
                    PackageId = packageId,
                    ActionType = action,
                    Description = description
                };
                Items.Add(row);
                RefreshVisible();
            }
            else if (row.ActionType != action)
            {
                row.ActionType = action;
                row.ResetProgress();
            }
            row.Description = description;
            return row;
        }

        private ProgressEntry Find(string packageId, ActionType family) // Find the corresponding entry by packageId/ActionType
        {
            // A row matches when its ActionType shares any flag bit with the family, not only on
            // equality. Returns the first such row, or null if there is none.
            return Items.FirstOrDefault(x => x.PackageId == packageId && (x.ActionType & family) != 0);
        }

        private void Remove(ProgressEntry row)
        {
            // A null row (nothing found) or one already removed leaves Visible untouched.
            if (row != null && Items.Remove(row))
                RefreshVisible();
        }

        private void RefreshVisible()
        {
            Visible.Clear();
            // Skips all but the last VisibleRows items, and Math.Max keeps the skip count at zero
            // for short lists. For example, 3 items skip 2 and show the newest, and 0 items show
            // nothing.
            foreach (ProgressEntry row in Items.Skip(System.Math.Max(0, Items.Count - VisibleRows)))
                Visible.Add(row);
        }
    }
}
