/*
 * Exposes the backup service's remote API over .NET remoting. Callers can submit backup,
 * instant-restore and restore configs, poll or abort the resulting operations, probe file, share
 * and tape access, read TSM client options, browse TSM and install licenses. Submitted configs
 * become engine operations that are handed to the OperationQueue singleton, and that queue's
 * operations lock is also held while status is polled. The blocking Backup and Restore calls reuse
 * the batch submit: they submit one config, then poll once a second until the operation leaves the
 * queued or running state. File checks run while impersonating the supplied remote user, and a
 * finally block undoes the impersonation on every exit path. Status pushed in through
 * IStatusReceiver is passed straight on to StatusManager's queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.OLR;
using Melretro.SQLsafe.Shared.Service.Filter;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Melretro.SQLsafe.Shared.Encryption;
using Backup;
using BackupTasks;
using DecompressionFilters;
using Devices;
using Reporting;

namespace Melretro.SQLsafe.Service.Backup
{
	/// <summary>
	/// The class declares no fields. All shared state lives in singletons such as OperationQueue,
	/// ConfigProvider, LicenseTokenCache and PollingControl, so concurrent remoting calls meet only
	/// through those objects.
	/// </summary>
	internal sealed class BackupRemotable :  MarshalByRefObject, IBackupRemotable, IStatusReceiver
	{
        /// <summary>Lives as long as the service: the lease never expires.</summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region IBackup Members

        #region Deprecated
        /// <summary>
        /// Returns the current assembly version
        /// </summary>
        public Version GetVersion()
        {
            ServiceHelper.NameRemotingThread("GetVersion");
            // Reports the version of the assembly that contains this class, which is the service
            // binary, not the calling client.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Submit a backup command to SQLsafe backup service
        /// </summary>
        /// <param name="config">Backup operation configuration</param>
        /// <returns>true if the operation succeeded, false otherwise</returns>
        [Obsolete("", true)]
        public bool Backup(BackupOperationConfig config, out string resultMsg)
        {
            ServiceHelper.NameRemotingThread("Backup");
            // Because the Obsolete attribute has its error flag set, compiled callers cannot bind
            // to this overload. It discards the status code and runs the same blocking submit as
            // the three-argument overload.
            OperationStatusCode opStatusCode;
            return SubmitOperationAndWait(config, out resultMsg, out opStatusCode);
        }

        /// <summary>
        /// Submit a restore command to SQLsafe backup service
        /// </summary>
        /// <param name="config">Restore operation configuration</param>
        /// <returns>true if the operation succeeded, false otherwise</returns>
        [Obsolete("", true)]
        public bool Restore(RestoreOperationConfig config, out string resultMsg)
		{
            ServiceHelper.NameRemotingThread("Restore");
            // Same path as the newer Restore overload; only the status code is thrown away.
            OperationStatusCode opStatusCode;
            return SubmitOperationAndWait(config, out resultMsg, out opStatusCode);
		}

        /// <summary>
        /// Both ObjectRestore overloads throw NotSupportedException unconditionally, so no
        /// operation is ever queued through them.
        /// </summary>
        [Obsolete("", true)]
        public bool ObjectRestore(ObjectRestoreOperationConfig config, out string resultMsg)
        {
            ServiceHelper.NameRemotingThread("ObjectRestore");
            throw new NotSupportedException("SQLsafe Object-level Recovery is no longer supported.  It has been superceeded by SQL virtual database.");
        }

        [Obsolete("", true)]
        public bool ObjectRestore(ObjectRestoreOperationConfig config, out string resultMsg, out OperationStatusCode opStatusCode)
        {
            ServiceHelper.NameRemotingThread("ObjectRestore");
            throw new NotSupportedException("SQLsafe Object-level Recovery is no longer supported.  It has been superceeded by SQL virtual database.");
        } 
        #endregion

        /// <summary>
        /// Submit a backup command to SQLsafe backup service
        /// </summary>
        /// <param name="config">Backup operation configuration</param>
        /// <param name="resultMsg">message</param>
        /// <param name="opStatusCode">status code</param>
        /// <returns>true if the operation succeeded, false otherwise</returns>
        public bool Backup(BackupOperationConfig config, out string resultMsg, out OperationStatusCode opStatusCode)
        {
            ServiceHelper.NameRemotingThread("Backup");
            // The remoting call blocks until the operation reaches a terminal status, which can
            // take as long as the whole backup; SubmitOperationAndWait does the polling.
            return SubmitOperationAndWait(config, out resultMsg, out opStatusCode);
        }

        /// <summary>
        /// Submit a restore command to SQLsafe backup service
        /// </summary>
        /// <param name="config">Restore operation configuration</param>
        /// <param name="resultMsg">message</param>
        /// <param name="opStatusCode">status code</param>
        /// <returns>true if the operation succeeded, false otherwise</returns>
        public bool Restore(RestoreOperationConfig config, out string resultMsg, out OperationStatusCode opStatusCode)
        {
            ServiceHelper.NameRemotingThread("Restore");
            return SubmitOperationAndWait(config, out resultMsg, out opStatusCode);
        }

        /// <summary>
        /// Sleeps for requestedInterval while holding the operations lock, then snapshots the stats
        /// of each requested GUID. GUIDs for which GetOpStats returns null are dropped. The result
        /// can therefore be shorter than the input, keeping input order for the GUIDs that were
        /// found; SubmitOperationAndWait depends on this.
        /// </summary>
        public SimpleProgressOperationStatus[] QueryOperationStatus(IEnumerable<Guid> operationGuids,
                                                                            TimeSpan requestedInterval)
        {
            ArgumentHelper.AssertNotNull(operationGuids, "operationGuids");

            List<SimpleProgressOperationStatus> tempOpStats;

            try
            {
                // The lock is taken before the sleep, so the whole interval also delays anything
                // else that acquires the operations lock. A zero TimeSpan just snapshots at once.
                OperationQueue.GetInstance().AcquireOperationsLock();
                Thread.Sleep(requestedInterval);

                tempOpStats = new List<SimpleProgressOperationStatus>();
                foreach (Guid op in operationGuids)
                {
                    SimpleProgressOperationStatus tempStats = OperationQueue.GetInstance().GetOpStats(op);
                    if (tempStats != null) tempOpStats.Add(tempStats);
                }

                return tempOpStats.ToArray();
            }
            finally
            {
                // Released in finally so that an exception from GetOpStats or the enumeration does
                // not leave the queue locked.
                OperationQueue.GetInstance().ReleaseOperationsLock();
            }
        }

        public SimpleProgressOperationStatus[] QueryOperationStatus(TimeSpan requestedInterval)
        {
            try
            {
                OperationQueue.GetInstance().AcquireOperationsLock();
                Thread.Sleep(requestedInterval);
                // Returns stats for every operation GetOpStats() knows about, in the order it
                // yields them.
                return OperationQueue.GetInstance().GetOpStats().ToArray();

            }
            finally
            {
                OperationQueue.GetInstance().ReleaseOperationsLock();
            }
        }



        /// <summary>
        /// Submits a list of backup and restore requests without waiting for the operation to complete
        /// </summary>
        /// <param name="operationConfigs"></param>
        public void SubmitOperationBatch(List<OperationConfig> operationConfigs)
        {
            SimpleProgressOperationStatus[] opStatuses;
            // Convenience overload: same submission, with the per-operation statuses discarded.
            this.SubmitOperationBatch(operationConfigs, out opStatuses);
        }
        /// <summary>
        /// Submits a list of backup and restore requests without waiting for the operation to complete
        /// returning the initial statuses of each operation
        /// </summary>
        /// <param name="operationConfigs"></param>
        /// <param name="statuses"></param>
        public void SubmitOperationBatch(List<OperationConfig> operationConfigs, out SimpleProgressOperationStatus[] statuses)
        {
            // Each config is handled on its own. One that fails to convert or submit is logged and
            // skipped, so statuses can hold fewer entries than operationConfigs, and positions do
            // not necessarily line up.
            ServiceHelper.NameRemotingThread("SubmitOperationBatch");
            List<SimpleProgressOperationStatus> statusList = new List<SimpleProgressOperationStatus>(operationConfigs.Count);
            
            // A single archive context is created per batch and attached to every backup in it.
            // Restores and instant restores do not receive it.
            EngineOperationConfig.BackupArchiveContext backupArchiveContext = new EngineOperationConfig.BackupArchiveContext();
            // The service config is read once, so every operation in the batch sees the same
            // settings even if the config changes mid-batch.
            BackupServiceConfig serviceConfig = ConfigProvider.GetInstance().GetBackupServiceConfig();

            foreach (OperationConfig opConfig in operationConfigs)
            {
                try
                {
                    EngineOperation frameworkOp;
                    // The first matching type test wins. The branch order matters if any of these
                    // config types derive from one another.
                    if (opConfig is BackupOperationConfig)
                    {
                        EngineOperationConfig engineOpConfig = new EngineOperationConfig((BackupOperationConfig)opConfig, serviceConfig);
                        engineOpConfig.ArchiveContext = backupArchiveContext;
                        frameworkOp = new BackupOperation(engineOpConfig);
                    }
                    else if (opConfig is InstantRestoreOperationConfig)
                    {
                        EngineOperationConfig engineOpConfig = new EngineOperationConfig((InstantRestoreOperationConfig)opConfig, serviceConfig);
                        frameworkOp = new InstantRestoreOperation(engineOpConfig);
                    }
                    else if (opConfig is RestoreOperationConfig)
                    {
                        EngineOperationConfig engineOpConfig = new EngineOperationConfig((RestoreOperationConfig)opConfig, serviceConfig);
                        frameworkOp = new RestoreOperation(engineOpConfig);
                    }
                    else
                    {
                        // Thrown inside the try, so an unsupported config type is only logged
                        // below. No status is added for it, and the remaining configs are still
                        // processed.
                        throw new SQLsafeException("This operation config is not valid for batch operation submission");
                    }
                    // submit the operation synchronously, to give the operation the thread - if possible. 
                    // if the thread slot isn't available, it will enter the queue.
                    if (OperationQueue.GetInstance().SubmitOperation(frameworkOp))
                    {
						// Only when the caller asked for status: push the operation's immediate
						// status and also enqueue a StatusCheck status built from
						// GetImmediateStatus.
						if (opConfig.SendStatus)
						{
							InstanceCache.SendImmediateStatus(frameworkOp);
							StatusManager.EnqueueStatus(OperationStatusFactory.Create(OperationStatusType.StatusCheck, frameworkOp.GetImmediateStatus())); 
						}
                    }
                    else
                    {
						// When SubmitOperation returns false, this call blocks on the operation's
						// completion event. The status collected for this entry is then taken
						// after the operation has finished, and later configs in the batch wait
						// for it.
						InstanceCache.SendImmediateStatus(frameworkOp, null);
						frameworkOp.CompletionEvent.WaitOne();
                    }
                    // On the true path this is the status right after submission, typically queued
                    // or running; callers poll QueryOperationStatus for progress.
                    statusList.Add(frameworkOp.GetSimpleProgressStatus());
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
            statuses = statusList.ToArray();
        }


        /// <summary>
        /// Check file access
        /// </summary>
        /// <param name="opType">operation type</param>
        /// <param name="remoteUser">User used to access UNC share</param>
        /// <param name="remotePwd">Password for user who is accessing the UNC share</param>
        public TestFileAccessResult TestFileAccess(OperationType opType,
                                                    string filename,
                                                    StorageDevice deviceType,
                                                    string remoteUser,
                                                    string remotePwd,
                                                    int position,
                                                    string targetServer,
                                                    string targetInstance)
        {
            ServiceHelper.NameRemotingThread("TestFileAccess");

            WindowsImpersonationContext impersonationContext = null;
            string file = string.Empty;
            try
            {
                // Impersonation is skipped only for an Erase with no remote user. Every other case
                // impersonates, even with a null user, and the third argument is true when
                // filename is a UNC path.
                if (opType != OperationType.Erase || !string.IsNullOrEmpty(remoteUser))
                {
                    impersonationContext =
                        AuthenticationHelper.ImpersonateRemoteUser(remoteUser, remotePwd,
                                                                   (filename != null && filename.StartsWith(@"\\")));
                }
                AuthenticationHelper.InitWNet(filename, remoteUser, remotePwd);

                // file holds a macro-free copy used for the directory and temp-file checks, while
                // filename keeps the caller's original value.
                file = filename;
                // If there are any macros, scrub them out for testing
                int indexOfMacro = FilenameMacro.IndexOfFirstMacro(file);
                while (indexOfMacro > -1)
                {
                    // Everything from the last backslash before the first macro is replaced by a
                    // fresh GUID. For example, a directory C:\bak\ followed by a macro becomes
                    // C:\bak\ plus a GUID. With no backslash before the macro, lastSlash is -1 and
                    // the whole string becomes the GUID. The break limits this to one pass.
                    int lastSlash = file.Substring(0, indexOfMacro).LastIndexOf('\\');
                    file = file.Substring(0, lastSlash + 1) + Guid.NewGuid();
                    break;
                }

                Logger.DebugFormat("Directory: \"{0}\"", Path.GetDirectoryName(file));

                if (opType == OperationType.Backup)
                {
                    Logger.Debug("Checking directory validity.");
                    // Runs before any file is created, so an invalid destination fails the check
                    // without leaving a temp file behind.
                    DirectoryChecker.ValidateArchiveDestination(file, deviceType, true);

                    Logger.Debug("Checking directory write access.");
					// Write access is proven by creating and deleting a .tmp file next to the
					// scrubbed name. A failure at either step surfaces as one of the I/O
					// exceptions caught below.
					string tempFile = file + ".tmp";
					using (FileStream fs = new FileStream(tempFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
					{
						fs.Close();
						File.Delete(tempFile);
					}

					// Expands the macros in the real name using the current time, position for
					// both numeric slots, a Full backup type and an empty GUID. The later
					// existence and directory checks use this expanded name.
					filename = FilenameMacro.Apply(filename, DateTime.Now, position, position, targetServer, targetInstance, BackupType.Full, Guid.Empty);
					Logger.DebugFormat("Filename: \"{0}\"", filename);

					Logger.Debug("Checking file read/write access.");
					// A backup target that does not exist yet passes; one that does exist must
					// open for reading while other handles may hold it for read/write.
					if (File.Exists(filename))
                    {
						using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							fs.Close();
						}
					}
                }
                else
                {
                    Logger.DebugFormat("Filename: \"{0}\"", filename);

                    Logger.Debug("Checking file read access.");

                    // "ReadWrite" allows users with read/write to access files in use.
					using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						fs.Close();
					}
                }

                // File with share attribute causes DirectoryNotFoundException when trying to read it.
                // This is because of the way that inheritence works in .NET with the FileSystemInfo class.
                // Putting in a check for directory.
                Logger.Debug("Checking file is not directory.");
                // For backups this tests the macro-expanded name; for other operations it tests
                // the original name.
                if (Directory.Exists(filename)) return TestFileAccessResult.FailedIsDirectory;

                Logger.Debug("Check successful.");
                return TestFileAccessResult.Success;
            }
            catch (FileNotFoundException)
            {
				// Path appears to be a local path
				if (!file.StartsWith(@"\\"))
				{
					// file is still empty if the exception came before it was assigned, and an
					// empty string is treated as a local path here.
					Logger.Debug("Check failed.  File not found.");
				    return TestFileAccessResult.FailedFileNotFound;
				}

				// Path appears to be a remote path
				Logger.Debug("Check failed.  " + (remoteUser == null ? "File not found or unauthorized access." : "File not found."));
				// For a UNC path with no remote user, a missing file and a denied share look the
				// same, so the result is FailedUnknown. When a user was supplied, the result is
				// not-found.
				return remoteUser == null ? TestFileAccessResult.FailedUnknown : TestFileAccessResult.FailedFileNotFound;
			}
            catch (DirectoryNotFoundException)
			{
				// Path appears to be a local path
				if(!file.StartsWith(@"\\"))
				{
					Logger.Debug("Check failed.  Directory not found.");
				    return TestFileAccessResult.FailedFileNotFound;
				}

				// Path appears to be a remote path
				Logger.Debug("Check failed.  " + (remoteUser == null ? "Directory not found or unauthorized access." : "Directory not found."));
				// Same local-versus-UNC mapping as the file-not-found case, applied to a missing
				// directory.
				return remoteUser == null ? TestFileAccessResult.FailedUnknown : TestFileAccessResult.FailedFileNotFound;
			}
            catch (UnauthorizedAccessException)
            {
                Logger.Debug("Check failed.  Unauthorized access.");
                // Denied access maps to FailedUnknown rather than to invalid credentials.
                return TestFileAccessResult.FailedUnknown;
            }
            catch (SecurityException)
            {
                Logger.Debug("Check failed.  Invalid credentials.");
                // Raised by the impersonation or permission checks; reported as bad credentials.
                return TestFileAccessResult.FailedInvalidCredentials;
            }
            catch (PathTooLongException)
            {
                Logger.Debug("Check failed.  Path too long.");
                return TestFileAccessResult.FailedPathTooLong;
            }
            catch (IOException/* IOException is the base class of DirectoryNotFoundException.  This catch block should be the last for IOExceptions */)
            {
                // network file read errors or lack of domain trust can cause an IOException
                Logger.Debug("Check failed.  An I/O error occurred, which could be caused by network or security issues.  Lack of domain trust can cause this error.  Check will assume invalid credentials.");
                return TestFileAccessResult.FailedInvalidCredentials;
            }
            catch (SQLsafeException e)
            {
                Logger.DebugFormat("Check failed.  {0}", e.Message);
                // Rethrown after logging; the finally below still reverts any impersonation first.
                throw;
            }
            finally
            {
                // Receives a ref so the helper can clear the context; it is still null here if
                // impersonation was never started.
                AuthenticationHelper.UndoImpersonation(ref impersonationContext);
            }
        }

        /// <summary>
        /// Check file existence
        /// </summary>
        /// <param name="remoteUser">User used to access UNC share</param>
        /// <param name="remotePwd">Password for user who is accessing the UNC share</param>
        public List<bool> TestFileExists(string mainFile, List<string> filenames, string remoteUser, string remotePwd)
        {
            ServiceHelper.NameRemotingThread("TestFileExists");

			List<bool> boolList;

			WindowsImpersonationContext impersonationContext = null;
			try
			{
				boolList = new List<bool>();
				// Impersonation is requested in UNC mode if the main file or any listed file is a
				// UNC path, so a single share among local paths is enough.
				bool isUncPath = mainFile != null && mainFile.StartsWith(@"\\");
				if(filenames != null)
				{
					foreach(string f in filenames) isUncPath |= f != null && f.StartsWith(@"\\");
				}

				impersonationContext = AuthenticationHelper.ImpersonateRemoteUser(remoteUser, remotePwd, isUncPath);
				// The network connection is prepared for the main file here and again for each
				// listed file below, since each may sit on a different share.
				AuthenticationHelper.InitWNet(mainFile, remoteUser, remotePwd);

				// check the main file
			    if (File.Exists(mainFile))
			    {
			        boolList.Add(true);
			    }
			    else // is not valid
			    {
			        boolList.Add(false);
			    }
				// if filenames not null
				if(filenames != null)
				{
					// again for each file in list...
					foreach(string filename in filenames)
					{
                        AuthenticationHelper.InitWNet(filename, remoteUser, remotePwd);
						// if exists
                        if (File.Exists(filename))
                        {
                            boolList.Add(true);
                        }
                        else // is not valid
                        {
                            boolList.Add(false);
                        }
					}
				}
			}
			finally
			{
                AuthenticationHelper.UndoImpersonation(ref impersonationContext);
			}

			// trim excess on the array
			boolList.TrimExcess();

			// return result
			return boolList;
		}

        /// <summary>
        /// Test if a file exists on tape.
        /// </summary>
        public bool TestFileExistsOnTape(Hashtable configOptions)
        {
            ServiceHelper.NameRemotingThread("TestFileExistsOnTape");

            // verify not null
            if (configOptions == null)
            {
                throw new SQLsafeException("Null object was passed to method.");
            }
            // Missing keys or non-string values come through as null and are passed to the query
            // unchanged.
            string objName = configOptions[TSMOption.ObjectName] as string;
            string highLevel = configOptions[TSMOption.HighLevel] as string;

            // TSM names are given a leading backslash, so "db1" becomes "\db1", while "\db1" is
            // left as it is.
            if (objName != null && !objName.StartsWith(@"\"))
            {
                objName = @"\" + objName;
            }
            if (highLevel != null && !highLevel.StartsWith(@"\"))
            {
                highLevel = @"\" + highLevel;
            }

            // Started outside the try, but from here on EndSession runs on every return, including
            // the early false results.
            TsmSessionHandle handle = NativeUtilities.StartSession(configOptions);
            try
            {
                try
                {
                    Struct64 objectId = Query.GetObjectID(handle, objName, highLevel);
                    // An object ID with both halves zero is treated as no match.
                    if (objectId.hi == 0 && objectId.lo == 0)
                        return false;
                }
                catch (TsmBeginQueryException)
                {
                    // Only these two query exceptions mean not found; any other TSM error
                    // propagates to the caller after the session is ended.
                    return false;
                }
                catch (TsmGetNextQueryObjectException)
                {
                    return false;
                }

            }
            finally
            {
                NativeUtilities.EndSession(handle);
            }

            return true;
        }

        /// <summary>
        /// get the Tsm config file options
        /// </summary>
        /// <param name="configFile">the full path of the config file to retrieve options from</param>
        /// <param name="options">the options object that the settings will be stored in</param>
        /// <returns>true if the options were retrieved, false otherwise</returns>
        public bool GetTsmConfigFileOptions(string configFile, out Hashtable options)
        {
            ServiceHelper.NameRemotingThread("GetTsmConfigFileOptions");
            ArgumentHelper.AssertNotNull(configFile, "configFile");

            options = new Hashtable();

            if (!string.IsNullOrEmpty(configFile))
            {
                try
                {
                    OptionsFile of = OptionsFile.Read(configFile);

                    // Only NODENAME, TCPSERVERADDRESS, TCPPORT and PASSWORDACCESS are taken from
                    // the file, using GetLast for each.
                    options[TSMOption.NodeName] = of.GetLast("NODENAME");
                    options[TSMOption.TcpServerAddress] = of.GetLast("TCPSERVERADDRESS");
                    options[TSMOption.TcpPort] = of.GetLast("TCPPORT");

                    // When the file gives no node name, the TSM client's node subkeys in the local
                    // machine registry are searched instead.
                    if (string.IsNullOrEmpty(options[TSMOption.NodeName] as string))
                    {
                        string serverAddress = options[TSMOption.TcpServerAddress] as string;
                        try
                        {
                            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IBM\\ADSM\\CurrentVersion\\Nodes", false))
                            {
                                if (key != null)
                                {
                                    string[] nodes = key.GetSubKeyNames();
                                    if (string.IsNullOrEmpty(serverAddress))
                                    {
                                        // With no server address, the first node subkey returned
                                        // by the registry is chosen, whichever server it belongs
                                        // to.
                                        if (nodes.Length > 0) options[TSMOption.NodeName] = nodes[0];
                                    }
                                    else
                                    {
                                        foreach (string node in nodes)
                                        {
                                            using (RegistryKey key2 = key.OpenSubKey(node, false))
                                            {
                                                if (key2 != null)
                                                {
                                                    string[] servers = key2.GetSubKeyNames();
                                                    // Otherwise the first node with a subkey matching
                                                    // the server address wins. The comparison ignores
                                                    // case, so "TSM1" matches "tsm1".
                                                    if (ListHelper.Exists(servers,
                                                                  delegate(string value)
                                                                  {
                                                                      return
                                                                          serverAddress.Equals(value,
                                                                                                                     StringComparison.CurrentCultureIgnoreCase);
                                                                  }))
                                                    {
                                                        options[TSMOption.NodeName] = node;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Registry failures are only logged. NodeName stays as read from the
                            // file, and the method goes on to PasswordAccess.
                            Logger.DebugFormat("While attempting to access TSM, the NODENAME option was unknown and while subsequently attempting to determine NODENAME via the Windows Registry, an error was encountered.  The specific error message follows.  This message is intended for informational purposes only.  No user action is required.\nError Message: {0}", e.Message);
                        }
                    }

                    // Stored as a bool, true only for GENERATE in any letter case; any other value
                    // yields false.
                    options[TSMOption.PasswordAccess] =
                        of.GetLast("PASSWORDACCESS").Equals(
                            "GENERATE",
                            StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }

        public IList<BackupSetHeader> GetBackupSetMetadata(string tapePath, bool isFile, string remoteUser, string remotePwd)
        {
            ServiceHelper.NameRemotingThread("GetBackupSetMetadata");

            // The credentials pass straight to BackupSetHelper, which does the actual reading.
            return BackupSetHelper.GetMetadata(tapePath, true, remoteUser, remotePwd);
        }

        public IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> tapePaths, bool isFile, bool isSQLsafeType, string remoteUser, string remotePwd)
        {
            ServiceHelper.NameRemotingThread("GetBackupSetMetadata");

            return BackupSetHelper.GetMetadata(tapePaths, isFile, true, remoteUser, remotePwd);
        }

        public BackupSetHeader GetBackupSetMetadataFromTape(OperationConfig opConfig, out BackupArchiveHeader archiveHeader)
        {
            ServiceHelper.NameRemotingThread("GetBackupSetMetadataFromTape");

            // archiveHeader is filled in by the helper together with the returned set header.
            return BackupSetHelper.GetMetadataFromTape(opConfig, out archiveHeader);
        }

        /// <summary>
        /// Submit a abort command to SQLsafe backup service
        /// </summary>
        /// <param name="opId">Operation Guid</param>
        public void AbortOperation(Guid opId)
        {
            // Unknown GUIDs are not reported back. An ID missing from the operation queue is
            // handed to the filter service's abort instead.
            ServiceHelper.NameRemotingThread("AbortOperation");
            // search our operation lists for a matching guid.  Then call the abort() on it
            EngineOperation queryOp = OperationQueue.GetInstance().FindOperation(opId);
            if (queryOp != null)
            {
                OperationQueue.GetInstance().AbortOperation(queryOp);
            }
            else
            {
                FilterServiceHelper.AbortFilterOperation(opId);
            }
        }

        /// <summary>
        /// Submit a browse command to SQLsafe backup service
        /// </summary>
        /// <returns>true if the browse succeeded, false otherwise</returns>
        [Obsolete("Use the updated BrowseTape API.", true)]
        public bool BrowseTape(StorageDeviceProvider deviceType, Hashtable storageConfigOptions, out ArrayList result)
        {
            ServiceHelper.NameRemotingThread("BrowseTape");

            // verify not null
            if (storageConfigOptions == null)
            {
                throw new SQLsafeException("Null object was passed to method.");
            }

            result = null;

            switch (deviceType)
            {
                case StorageDeviceProvider.TSM:
                    // BrowseTSM rethrows any query failure, so here a TSM error reaches the
                    // remoting caller as an exception.
                    return BrowseTSM(storageConfigOptions, out result);

                default:
                    return false;
            }
        }

        /// <summary>
        /// The TSM case returns true with the archive list. Failures and unsupported providers
        /// return false and carry the exception inside tapeBrowseResult instead of throwing.
        /// </summary>
        public bool BrowseTape(StorageDeviceProvider deviceType, Hashtable storageConfigOptions, out TapeBrowseResult tapeBrowseResult)
        {
            ServiceHelper.NameRemotingThread("BrowseTape");
            ArgumentHelper.AssertNotNull(storageConfigOptions, "storageConfigOptions");

            // Holds only the options that are echoed back to the caller: the node name and, after
            // a failure, the password-access flag.
            Hashtable resultStorageConfigOptions = new Hashtable();
            ArrayList tapeBrowseArchives = null;
            switch (deviceType)
            {
                case StorageDeviceProvider.TSM:
                    try
                    {
                        BrowseTSM(storageConfigOptions, out tapeBrowseArchives);
                        // Only the node name is copied back on success; the rest of the caller's
                        // options are not echoed.
                        resultStorageConfigOptions[TSMOption.NodeName] = storageConfigOptions[TSMOption.NodeName];
                        tapeBrowseResult = new TapeBrowseResult(resultStorageConfigOptions, tapeBrowseArchives, null);
                        return true;

                    }
                    catch (Exception ex)
                    {
                        // After a failed browse, the node name and password-access flag are
                        // re-derived from the config file when one was named, and they are
                        // returned alongside the original error.
                        if (!string.IsNullOrEmpty(storageConfigOptions[TSMOption.ConfigFile] as string))
                        {
                            //attempt to read config file options if none provided
                            try
                            {
                                OptionsFile of = OptionsFile.Read((string)storageConfigOptions[TSMOption.ConfigFile]);
                                // A node name supplied by the caller takes precedence over the one
                                // in the file.
                                if (string.IsNullOrEmpty(storageConfigOptions[TSMOption.NodeName] as string))
                                {
                                    resultStorageConfigOptions[TSMOption.NodeName] =
                                        of.GetLast("NODENAME");
                                }
                                else
                                {
                                    resultStorageConfigOptions[TSMOption.NodeName] =
                                        storageConfigOptions[TSMOption.NodeName];
                                }

                                // Same registry fallback as GetTsmConfigFileOptions: the first
                                // node if no server address is known, otherwise the first node
                                // whose subkeys include that address, ignoring case.
                                if (string.IsNullOrEmpty(resultStorageConfigOptions[TSMOption.NodeName] as string))
                                {
                                    string serverAddress = of.GetLast("TCPSERVERADDRESS");
                                    try
                                    {
                                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IBM\\ADSM\\CurrentVersion\\Nodes", false))
                                        {
                                            if (key != null)
                                            {
                                                string[] nodes = key.GetSubKeyNames();
                                                if (string.IsNullOrEmpty(serverAddress))
                                                {
                                                    if (nodes.Length > 0) resultStorageConfigOptions[TSMOption.NodeName] = nodes[0];
                                                }
                                                else
                                                {
                                                    foreach (string node in nodes)
                                                    {
                                                        using (RegistryKey key2 = key.OpenSubKey(node, false))
                                                        {
                                                            if (key2 != null)
                                                            {
                                                                string[] servers = key2.GetSubKeyNames();
                                                                if (ListHelper.Exists(servers,
                                                                              delegate(string value)
                                                                              {
                                                                                  return
                                                                                      serverAddress.Equals(value,
                                                                                                                 StringComparison.CurrentCultureIgnoreCase);
                                                                              }))
                                                                {
                                                                    resultStorageConfigOptions[TSMOption.NodeName] = node;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.DebugFormat("While attempting to access TSM, the NODENAME option was unknown and while subsequently attempting to determine NODENAME via the Windows Registry, an error was encountered.  The specific error message follows.  This message is intended for informational purposes only.  No user action is required.\nError Message: {0}", e.Message);
                                    }
                                }

                                resultStorageConfigOptions[TSMOption.PasswordAccess] =
                                    of.GetLast("PASSWORDACCESS").Equals(
                                        "GENERATE",
                                        StringComparison.OrdinalIgnoreCase);
                            }
                            catch (Exception ex2)
                            {
                                // If reading the config file also fails, this second exception is
                                // returned in place of the original browse error.
                                tapeBrowseResult = new TapeBrowseResult(resultStorageConfigOptions, new ArrayList(), ex2);
                                return false;
                            }
                        }
                        // Reached both when no config file was named and when it was read
                        // successfully; either way the browse itself failed.
                        tapeBrowseResult = new TapeBrowseResult(resultStorageConfigOptions, new ArrayList(), ex);
                        return false;
                    }
                default:
                    {
                        // Any provider other than TSM gets an empty archive list and a
                        // SQLsafeException describing the unsupported provider.
                        tapeBrowseResult = new TapeBrowseResult(resultStorageConfigOptions, new ArrayList(),
                                                                new SQLsafeException("Unsupported storage provider."));
                        return false;
                    }
            }
        }

        /// <summary>
        /// Update backup agent license
        /// </summary>
        /// <param name="sqlServerInstanceName">SQL Server instance name</param>
        /// <param name="licenseKey">license key</param>
        /// <param name="resultMessage">result message</param>
        /// <returns>true is success, false otherwise</returns>
        public bool License(string sqlServerInstanceName, string licenseKey, out string resultMessage)
        {
            ServiceHelper.NameRemotingThread("License");
            try
            {
                // The literal "trial" is matched without regard to case, so "TRIAL" also takes
                // this branch; any other key goes to token parsing below.
                if (!string.IsNullOrEmpty(licenseKey) && string.Compare(licenseKey, "trial", true) == 0)
                {
                    if (RegistrySettings.BackupService.ProductType != SQLsafeProductType.Lite)
                    {
                        resultMessage = "Enterprise trial is only available for SQLsafe Lite.";
                        return false;
                    }
                    // When CheckTrialLicense returns true, the instance's current license is
                    // fetched with trials disallowed. A null result or an EnterpriseAgent token
                    // rejects the request.
                    if (LicenseTokenCache.CheckTrialLicense(sqlServerInstanceName))
                    {
                        // check for already activated ent licenses
                        SqlSafeLicenseToken currentLicenseToken;
                        LicenseTokenCache.GetInstance().GetLicense(
                                    sqlServerInstanceName,
                                    false, // trial disallowed
                                    out currentLicenseToken);
                        if (currentLicenseToken == null ||
                            currentLicenseToken.ProductType == SQLsafeProductType.EnterpriseAgent)
                        {
                            resultMessage = "Enterprise trial has already been activated for this instance.";
                            return false;
                        }
                    }
                    // Creates an EnterpriseAgent trial license for this instance, turns it into a
                    // token and adds it to the cache under the same instance name.
                    LicenseTokenCache.GetInstance().AddLicense(
                            SqlSafeLicenseToken.GetToken(
                                SqlSafeLicenseToken.CreateTrialLicense(sqlServerInstanceName, SQLsafeProductType.EnterpriseAgent)
                                , sqlServerInstanceName
                                ), sqlServerInstanceName);
                    resultMessage = "Enterprise trial successfully enabled.";
                    return true;
                }

                SqlSafeLicenseToken token = SqlSafeLicenseToken.GetToken(licenseKey, sqlServerInstanceName);

                // check licenses
                if (token.IsValid && !token.IsExpired)
                {
                    LicenseTokenCache.GetInstance().AddLicense(token, sqlServerInstanceName);
                    resultMessage = string.Format("License key for {0} successfully added.", sqlServerInstanceName);
                    return true;
                }

                resultMessage = "License is invalid.";
                return false;
            }
            catch (Exception ex)
            {
                // The message includes the instance name, the key as given and the exception text.
                resultMessage = string.Format("Failed to update backup agent on {0} with license key {1}.  Reason: {2}",
                    sqlServerInstanceName, licenseKey, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Update instance database lists
        /// </summary>
        public void UpdateInstanceDatabaseLists()
        {
            ServiceHelper.NameRemotingThread("UpdateInstanceDatabaseLists");

            // Starts the database-list send on a background thread and returns immediately. The
            // caller gets no result and sees no failure from that work.
            ThreadSpawner.StartBackground("SendDatabaseListStatus", PollingControl.GetInstance().SendDatabaseListStatus);
        }

        public bool IsFipsEnabled()
        {
            // Reflects the state of the machine the service runs on, not the caller's machine.
            return EncryptionHelper.IsFipsEnabled();
        }

		/// <summary>
		/// Get delete list
		/// </summary>
		/// <param name="serverConfigSection">(optional) server config section if listing from a non-local server</param>
		/// <param name="pruneDate">date upto which old backups need to be deleted</param>
		/// <param name="deleteFileList">list of files to delete</param>
		/// <returns>bool indicating success</returns>
		public bool GetDeleteList(string serverConfigSection, DateTime pruneDate, out List<string> deleteFileList)
		{
			ServiceHelper.NameRemotingThread("GetDeleteList");
            // Set first so that callers see null rather than a partial list when false is
            // returned.
            deleteFileList = null;
			try
			{
				// A null operation config is passed, so the file list comes from
				// serverConfigSection and pruneDate alone.
				deleteFileList =
					BackupOperation.GetFilesToDelete((OperationConfig)null, serverConfigSection, pruneDate);
			} 
			catch(Exception loe)
			{
				Logger.Error(loe);
				return false;
			}
			return true;
		}

		public bool ListOperationsInProgress()
		{
			return true;
		}

        #region ---IBackupRemotable in SQLsafe 0.7.0

        [Obsolete("This method is obsolete. Use another GetBackupSetMetadata method instead.", true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public IList<BackupSetHeader> GetBackupSetMetadata(string tapePath)
        {
            ServiceHelper.NameRemotingThread("GetBackupSetMetadata");

            // Forwards with no remote credentials to the current overload.
            return GetBackupSetMetadata(tapePath, true, null, null);
        }

        [Obsolete("This method is obsolete. Use another GetBackupSetMetadata method instead.", true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public IList<BackupSetHeaderWithArchive> GetBackupSetMetadata(IList<string> tapePaths, bool isFile)
        {
            ServiceHelper.NameRemotingThread("GetBackupSetMetadata");

            // Same as the current overload, with no remote credentials.
            return BackupSetHelper.GetMetadata(tapePaths, isFile, true, null, null);
        }

        /// <summary>
        /// Get the object list for the given backup file
        /// </summary>
        /// <param name="backupFile">the backup file</param>
        /// <param name="position">the position of the backup contained within the backup file</param>
        /// <param name="isSqlsafeBackup">indicator of whether the backup is a SQLsafe backup</param>
        public IList<TableMetadataLite> GetObjectList(string backupFile, int position, bool isSqlsafeBackup,
            string remoteUser, string remotePwd)
        {
            ServiceHelper.NameRemotingThread("GetObjectList");

            // verify not null
            if (backupFile == null)
            {
                throw new SQLsafeException("Null object was passed to method.");
            }

            throw new NotSupportedException("SQLsafe Object-level Recovery is no longer supported.  It has been superceeded by SQL virtual database.");
        }
        #endregion

        #endregion
        #region Private Methods

        /// <summary>
        /// Submits an operation and makes the call a blocking wait until the operation finishes.  This is essentially the old submit operation API,
        /// retained for the backup and restore methods which need to interact like this
        /// </summary>
        private bool SubmitOperationAndWait(OperationConfig config, out string resultMsg,
                                                    out OperationStatusCode opStatusCode)
        {
            List<Guid> op = new List<Guid>();

            SimpleProgressOperationStatus[] submitResult;
            List<OperationConfig> configs = new List<OperationConfig>();
            configs.Add(config);
            // If the batch logged and skipped the config, submitResult is empty and indexing it
            // throws IndexOutOfRangeException before polling begins.
            this.SubmitOperationBatch(configs,out submitResult);
            op.Add(submitResult[0].OperationGuid);
            // Each poll sleeps one second under the queue lock. If the queue stops knowing the
            // GUID, the poll returns an empty array, the loop ends and the exception below is
            // thrown.
            while (submitResult.Length > 0)
            {
                SimpleProgressOperationStatus singleOpStat = submitResult[0];
                if (singleOpStat.StatusCode == OperationStatusCode.OperationRunning ||
                    singleOpStat.StatusCode == OperationStatusCode.OperationQueued)
                {
                    submitResult = QueryOperationStatus(op, TimeSpan.FromSeconds(1));
                }
                else
                {
                    resultMsg = singleOpStat.ResultText;
                    opStatusCode = singleOpStat.StatusCode;
                    // Any terminal code other than aborted, errored or invalid counts as success.
                    // For example, OperationErrored returns false with that status's ResultText as
                    // resultMsg.
                    return (singleOpStat.StatusCode != OperationStatusCode.OperationAborted &&
                        singleOpStat.StatusCode != OperationStatusCode.OperationErrored &&
                        singleOpStat.StatusCode != OperationStatusCode.OperationInvalid);
                }
            }
            // this condition occurs when the servers stop functioning during the operation
            throw new SQLsafeException("Operation failed to return status.  Progress of operation cannot be monitored.");
        }


        /// <summary>
        /// Browse TSM server for backup files.  It will search "everywhere", searching backup files in all locations.
        /// </summary>
        private static bool BrowseTSM(Hashtable configOptions, out ArrayList result)
        {
            result = null;
            try
            {
                // use the query class to get BackupMetaData from TSM
                result = Query.GetBackupArchiveTSMMetaData(null, configOptions);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
            return true;
        }
        #endregion
        #region IStatusReceiver Members

        public void ReceiveStatus(OperationStatus operationStatus)
        {
            // Status pushed by other components goes into the same StatusManager queue that batch
            // submission feeds.
            StatusManager.EnqueueStatus(operationStatus); 
        }
        
        public void ReceiveStatus(IList<OperationStatus>  operationStatus)
        {
            // The list overload enqueues the whole list in one call rather than item by item.
            StatusManager.EnqueueStatus(operationStatus);
        }

        #endregion
    }
}
