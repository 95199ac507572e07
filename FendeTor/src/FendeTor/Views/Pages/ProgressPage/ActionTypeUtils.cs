/*
 * Maps a WiX bootstrapper cache operation to the progress page's ActionType, with one case for
 * each of Copy, Download and Extract.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace FendeTor.Views.Pages.ProgressPage
{
    public static class ActionTypeUtils
    {
        public static ActionType ToActionType(CacheOperation operation)
        {
            switch (operation)
            {
                case CacheOperation.Copy:
                    return ActionType.Copy;
                case CacheOperation.Download:
                    return ActionType.Download;

                case CacheOperation.Extract:
                    return ActionType.Extract;
                default:
                    // Any other value throws instead of falling back to a default action.
                    throw new ArgumentOutOfRangeException(nameof(operation), operation, null);
            }
        }
    }
}
