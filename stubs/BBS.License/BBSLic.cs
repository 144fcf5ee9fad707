// Stand-in for the vendor licence key library BBS.License (not on NuGet), written from the calls in Shared's Licensing.
// The vendor's key format is not available, so this stand-in reads no key: LoadKeyString refuses every key
// and GetKeyString writes none. The licence fields and the expiry and scope checks work as the callers expect.
using System;
using System.Security.Cryptography;
using System.Text;

namespace BBS.License
{
	/// <summary>A licence: product, version, trial/permanent/enterprise flags, expiry and the instance scope.</summary>
	public sealed class BBSLic : IDisposable
	{
		private short _productId;
		private Version _productVersion = new Version(0, 0);
		private bool _isTrial;
		private bool _isPermanent;
		private bool _isEnterprise;
		private DateTime _creationDate = DateTime.Today;
		private DateTime _expirationDate = DateTime.Today;
		private byte[] _scopeHash;

		public BBSLic()
		{
		}

		/// <summary>
		/// Reads a licence key. This stand-in cannot read the vendor's key format, so every key is refused
		/// and the licence keeps its defaults (not permanent, not enterprise, no scope).
		/// </summary>
		public LicErr LoadKeyString(string key)
		{
			return LicErr.invalidKey;
		}

		/// <summary>Writes the licence as a key. Not possible in this stand-in: it makes no keys.</summary>
		public string GetKeyString(byte[] passwordHash)
		{
			throw new NotSupportedException("This build cannot create licence keys.");
		}

		public short ProductID
		{
			get { return _productId; }
			set { _productId = value; }
		}

		public Version ProductVersion
		{
			get { return _productVersion; }
			set { _productVersion = value ?? new Version(0, 0); }
		}

		public bool IsTrial
		{
			get { return _isTrial; }
			set { _isTrial = value; }
		}

		public bool IsPermanent
		{
			get { return _isPermanent; }
		}

		public bool IsEnterprise
		{
			get { return _isEnterprise; }
		}

		public DateTime CreationDate
		{
			get { return _creationDate; }
		}

		/// <summary>The last day the licence is valid (a permanent licence never expires).</summary>
		public DateTime ExpirationDate
		{
			get { return _isPermanent ? DateTime.MaxValue.Date : _expirationDate; }
		}

		/// <summary>Days from today to the expiration date; negative once expired.</summary>
		public int DaysToExpiration
		{
			get { return _isPermanent ? int.MaxValue : (int)(_expirationDate - DateTime.Today).TotalDays; }
		}

		public bool IsExpired
		{
			get { return !_isPermanent && DateTime.Today > _expirationDate; }
		}

		public void MakePermanent()
		{
			_isPermanent = true;
		}

		/// <summary>An enterprise licence is valid for every instance, whatever its scope.</summary>
		public void MakeEnterprise()
		{
			_isEnterprise = true;
		}

		public void SetExpirationDate(uint year, uint month, uint day)
		{
			_expirationDate = new DateTime((int)year, (int)month, (int)day);
			_isPermanent = false;
		}

		/// <summary>Scopes the licence to one name (an instance), compared case-insensitively.</summary>
		public void SetScopeHash(string scope)
		{
			_scopeHash = GetHash(Normalize(scope));
		}

		/// <summary>True when the licence is scoped to <paramref name="scope"/>.</summary>
		public bool CheckScopeHash(string scope)
		{
			if (_scopeHash == null)
				return false;
			byte[] hash = GetHash(Normalize(scope));
			if (hash.Length != _scopeHash.Length)
				return false;
			for (int i = 0; i < hash.Length; i++)
			{
				if (hash[i] != _scopeHash[i])
					return false;
			}
			return true;
		}

		/// <summary>SHA-256 of the UTF-8 text.</summary>
		public static byte[] GetHash(string s)
		{
			using (SHA256 sha = SHA256.Create())
			{
				return sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty));
			}
		}

		private static string Normalize(string scope)
		{
			return (scope ?? string.Empty).Trim().ToUpperInvariant();
		}

		public void Dispose()
		{
			_scopeHash = null;
		}
	}
}
