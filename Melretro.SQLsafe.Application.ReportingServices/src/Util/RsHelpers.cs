/*
 * Builds web-service proxies to a Reporting Services server from a shared static host name, and
 * uses them to print or check the current user's permissions on a report item. RsURL must be set
 * before Proxy is read, because each proxy builds its URL from that value. HasPermissions returns
 * a status code: 0 when every required permission is held, 1 on a connection error, 2 on any other
 * query error, and 3 when one is missing, after logging a warning.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Text;
using ReportingServicesUtilities.rs;

namespace Melretro.SQLsafe.Application.ReportingServices.Util {

    internal class RsHelpers {

        private static string rsURL;

        internal static ReportingService Proxy {
            get {
                ReportingService proxy = new ReportingService();
                proxy.Credentials = CredentialCache.DefaultCredentials;
                proxy.Url = "http://" + rsURL + "/reportServer/ReportService.asmx";
                return proxy;
            }
        }

        internal static void PrintPermissions(string forObject) {
            string[] permissions;
            string message;
            try {
                permissions = Proxy.GetPermissions(forObject);
                Console.WriteLine("Permissions for object " + forObject);
                Console.WriteLine("-------");
                foreach (string permission in permissions) {
                    Console.WriteLine(permission);
                }
            } catch (Exception ex) {
                // Failures are reported, not rethrown, so callers get no result or signal.
                message = string.Format("Exception quering permissions for {0}", forObject);
                Util.ShowErrorMessage(message, ex);
            }
        }

        /// <summary>
        /// Matching ignores case, and the inner break counts each required permission at most once.
        /// </summary>
        internal static int HasPermissions(PermissionType permissionType, string reportItem, string[] requiredPermissions) {
            int matchCount = 0;
            bool hasAll = false;
            string[] userPermissions;
            try {
                if (permissionType == PermissionType.Folder) {
                    userPermissions = Proxy.GetPermissions(reportItem);
                } else {
                    userPermissions = Proxy.GetPermissions(reportItem);
                }
            } catch (WebException ex) {
                // Reading Proxy here builds a fresh proxy only to show the URL it targets.
                Util.ShowErrorMessage(string.Format("Error connecting to server {0}", Proxy.Url), ex);
                return 1;
            } catch (Exception ex) {
                Util.ShowErrorMessage(string.Format("Exception querying {0} folder", reportItem), ex);
                return 2;
            }

            foreach (string required in requiredPermissions) {
                foreach (string userPermission in userPermissions) {
                    if (userPermission.ToLower() == required.ToLower()) {
                        matchCount++;
                        break;
                    }
                }
                // With required {"Read","Browse"} and both held, matchCount reaches 2 on the
                // second pass and the loop ends early.
                if (matchCount == requiredPermissions.Length) {
                    hasAll = true;
                    break;
                }
            }

            // The warning lists the required permissions, then the user's, each comma-joined;
            // Remove drops the trailing comma after each list.
            if (!hasAll) {
                EventLog eventLog = new EventLog();
                eventLog.Source = "MelretroRSUtility";
                StringBuilder message = new StringBuilder();
                message.Append("User lacks a required permission: ");
                foreach (string required in requiredPermissions) {
                    message.Append(required).Append(',');
                }
                message.Remove(message.Length - 1, 1);
                message.Append(". Current User has the following permisissions:");
                foreach (string userPermission in userPermissions) {
                    message.Append(userPermission).Append(',');
                }
                message.Remove(message.Length - 1, 1);
                message.Append(". Please add the appropriate roles in Report Manager.");
                eventLog.Source = "MelretroRSUtility";
                eventLog.WriteEntry(message.ToString(), EventLogEntryType.Warning);
                return 3;
            }
            if (hasAll) {
                return 0;
            }
            return 3;
        }

        public static string RsURL {
            get {
                return rsURL;
            }
            set {
                rsURL = value;
            }
        }

        public RsHelpers() {
        }
    }
}
