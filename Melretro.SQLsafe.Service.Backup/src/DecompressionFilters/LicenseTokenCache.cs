using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;

namespace DecompressionFilters
{
	/// <summary>
	/// The agent's licences, one token per SQL Server instance (an enterprise licence covers every
	/// instance). Keys are kept in the registry under Backup Agent\Licenses; an instance that has
	/// had a trial is marked under Backup Agent\bdata so the trial is not granted twice.
	/// </summary>
	sealed partial class LicenseTokenCache
	{
		const string LicensesKeyName = @"Software\Melretro\SQLsafe\Backup Agent\Licenses";
		const string TrialDataKeyName = @"Software\Melretro\SQLsafe\Backup Agent\bdata";

		internal static LicenseTokenCache GetInstance()
		{
			return _instance;
		}

		/// <summary> True when a trial licence has been activated for the instance before. </summary>
		internal static bool CheckTrialLicense( string instanceName )
		{
			using( RegistryKey key = Registry.LocalMachine.OpenSubKey( TrialDataKeyName, false ) )
			{
				return key != null && key.GetValue( instanceName ?? string.Empty ) != null;
			}
		}

		/// <summary> Reads the stored licence keys; keys that no longer validate are skipped. </summary>
		internal void Load()
		{
			lock( _LOCK )
			{
				_tokens.Clear();
				foreach( KeyValuePair<string, string> stored in RegistrySettings.BackupService.EnumLicenses() )
				{
					try
					{
						_tokens[stored.Key] = SqlSafeLicenseToken.GetToken( stored.Value, stored.Key );
					}
					catch( Exception e )
					{
						Logger.WarnFormat( "The license stored for {0} is not valid: {1}", stored.Key, e.Message );
					}
				}
			}
		}

		/// <summary>
		/// The usable licence of an instance: its own, or else an enterprise licence; a trial
		/// counts only when trialAllowed. False (and null) when there is none.
		/// </summary>
		internal bool GetLicense( string instanceName, bool trialAllowed, out SqlSafeLicenseToken token )
		{
			lock( _LOCK )
			{
				SqlSafeLicenseToken candidate;
				if( !_tokens.TryGetValue( instanceName ?? string.Empty, out candidate ) )
					_tokens.TryGetValue( SqlSafeLicenseToken.EnterpriseInstance, out candidate );
				if( candidate != null && candidate.IsValid && !candidate.IsExpired && ( trialAllowed || !candidate.IsTrial ) )
				{
					token = candidate;
					return true;
				}
				token = null;
				return false;
			}
		}

		/// <summary> The licence key held for an instance, or null. </summary>
		internal string GetLicenseKey( string instanceName )
		{
			lock( _LOCK )
			{
				SqlSafeLicenseToken token;
				if( !_tokens.TryGetValue( instanceName ?? string.Empty, out token ) )
					_tokens.TryGetValue( SqlSafeLicenseToken.EnterpriseInstance, out token );
				return token == null ? null : token.Key;
			}
		}

		/// <summary> Caches and stores a licence for the instance (enterprise licences for all instances). </summary>
		internal void AddLicense( SqlSafeLicenseToken token, string instanceName )
		{
			ArgumentHelper.AssertNotNull( token, "token" );
			string name = token.IsEnterprise ? SqlSafeLicenseToken.EnterpriseInstance : instanceName;
			lock( _LOCK )
			{
				using( RegistryKey key = Registry.LocalMachine.CreateSubKey( LicensesKeyName ) )
				{
					key.SetValue( name, token.Key, RegistryValueKind.String );
				}
				if( token.IsTrial )
				{
					using( RegistryKey key = Registry.LocalMachine.CreateSubKey( TrialDataKeyName ) )
					{
						key.SetValue( name, DateTime.UtcNow.ToString( "o" ), RegistryValueKind.String );
					}
				}
				_tokens[name] = token;
			}
		}
	}
}
