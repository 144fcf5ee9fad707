/*
 * Holds the state behind the server operation status view: a filter stored in user preferences,
 * the current array of server status items and the one selected item. Items and selection sit in
 * Synchronized wrappers, and each setter raises its matching event after the value is stored. The
 * selection is always checked against the current item array, so it is either null or an element
 * of that array. SetOperationProgress works on the selected item, so a selection must exist before
 * it is called.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Application.ManagementCommands;
using Melretro.SQLsafe.Shared;
using Indispensable.Threading;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// A model view for SQLsafe Server Operation Status functionality.
    /// </summary>
    public class OperationStatusModel
    {
        /// <summary>
        /// Starts as an empty array rather than null, so lookups in it work before any items are
        /// loaded.
        /// </summary>
        private readonly Synchronized<ServerStatusItem[]> serverStatusItems;
        private readonly Synchronized<ServerStatusItem> selectedServerStatusItem;

        /// <summary>
        /// Raised when <see cref="ServerStatusFilterSettings"/> get updated.
        /// </summary>
        public event EventHandler<EventArgs> ServerStatusFilterSettingsChanged;

        /// <summary>
        /// Raised when <see cref="ServerStatusItems"/> get updated.
        /// </summary>
        public event EventHandler<EventArgs> ServerStatusItemsChanged;

        /// <summary>
        /// Raised when <see cref="SelectedServerStatusItem"/> gets updated.
        /// </summary>
        public event EventHandler<EventArgs> SelectedServerStatusItemChanged;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OperationStatusModel()
        {
            serverStatusItems = new Synchronized<ServerStatusItem[]>(new ServerStatusItem[0]);
            selectedServerStatusItem = new Synchronized<ServerStatusItem>();
        }

        /// <summary>
        /// Replace the <see cref="ServerStatusFilterSettings"/> property value 
        /// and raise <see cref="ServerStatusFilterSettingsChanged"/>.
        /// </summary>
        public ServerStatusFilterSettings ServerStatusFilterSettings
        {
            get
            {
                SettingValue<ServerStatusFilterSettings> setting = ApplicationModel.Instance.UserPreferences.ServerStatusFilter;
                // A missing filter is replaced by a default one and written back to the
                // preference, so later reads return that same stored instance.
                if (setting.Value == null)
                {
                    setting.Value = new ServerStatusFilterSettings();
                }

                return setting.Value;
            }
            set
            {
                SettingValue<ServerStatusFilterSettings> setting = ApplicationModel.Instance.UserPreferences.ServerStatusFilter;
                // A null assignment becomes a default filter, so the getter never hands out null.
                setting.Value = value == null ? new ServerStatusFilterSettings() : value;
                EventHelper.Raise(ServerStatusFilterSettingsChanged, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Replace the <see cref="ServerStatusItems"/> collection and raise 
        /// <see cref="ServerStatusItemsChanged"/>.
        /// </summary>
        public ServerStatusItem[] ServerStatusItems
        {
            get { return serverStatusItems.Value; }
            set
            {
                serverStatusItems.Value = value;

                // The old selection is looked up in the new array, so it is kept only if an equal
                // item is still present.
                int index = Array.IndexOf(value, SelectedServerStatusItem);
                if (index < 0)
                {
                    selectedServerStatusItem.Value = null;
                }
                else
                {
                    // The selection is switched to the matching element of the new array, so it
                    // refers to the current item. Only ServerStatusItemsChanged is raised here, so
                    // its listeners must read the selection again.
                    selectedServerStatusItem.Value = value[index];
                }

                EventHelper.Raise(ServerStatusItemsChanged, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Replace the <see cref="SelectedServerStatusItem"/> value and raise 
        /// <see cref="SelectedServerStatusItemChanged"/>.
        /// </summary>
        public ServerStatusItem SelectedServerStatusItem
        {
            get { return selectedServerStatusItem.Value; }
            set
            {
                if (value == null)
                {
                    selectedServerStatusItem.Value = null;
                }
                else
                {
                    // An item that is not in the current array is refused and clears the selection
                    // instead.
                    if (serverStatusItems != null && Array.IndexOf(serverStatusItems.Value, value) != -1)
                    {
                        selectedServerStatusItem.Value = value;
                    }
                    else
                    {
                        selectedServerStatusItem.Value = null;
                    }
                }

                // Raised on every assignment, including when the selection ends up null or does
                // not change.
                EventHelper.Raise(SelectedServerStatusItemChanged, this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Set/cancel operation progress.
        /// </summary>
        /// <exception cref="SqlException">if SQLsafe repository database is not 
        /// accessible.</exception>
        public void SetOperationProgress(int status)
        {
            // Zero or more is sent as the new status for the selected item's action id. A negative
            // value such as -1 takes the delete branch, which raises no event.
            if (status >= 0)
            {
                RepositoryConnectionManager.ExecNonQuerySP("mc_SetOperationStatus", new SqlParameter[]
				    {
                        SqlServerHelper.NewParameter("@action_id", SqlDbType.Int, SelectedServerStatusItem.ActionId),
                        SqlServerHelper.NewParameter("@status", SqlDbType.Int, status)
				    });

                EventHelper.Raise(ServerStatusItemsChanged, this, EventArgs.Empty);
            }
            else
            {
                // Copies the selected item's file names into a new list before the loop, which
                // then walks that copy.
                List<string> files = new List<string>(SelectedServerStatusItem.Details.Files);
                foreach (string filename in files)
                {
                    // Runs one stored procedure call per file and stamps each call with the
                    // current local time.
                    RepositoryConnectionManager.ExecNonQuerySP(
                        "ms_DeleteArchive",
                        new SqlParameter[]
					    {
						    SqlServerHelper.NewParameter("@filename", SqlDbType.NVarChar, filename),
						    SqlServerHelper.NewParameter("@deleted_date", SqlDbType.DateTime, DateTime.Now)
					    });
                }
            }
        }
    }
}
