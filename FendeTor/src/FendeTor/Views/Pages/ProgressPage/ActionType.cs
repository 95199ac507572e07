/*
 * Flags enum of progress actions; Caching combines Copy, Download and Extract into 14.
 */
using System;

namespace FendeTor.Views.Pages.ProgressPage
{
    [Flags]
    public enum ActionType
    {
        None = 0,
        Execute = 1,
        Copy = 2,
        Download = 4,
        Extract = 8,
        Caching = Copy | Download | Extract
    }
}
