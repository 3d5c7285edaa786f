/*
 * Exposes one registry key under the local machine hive as an IStateRecord: its values, its child
 * keys as further records, and copying, deleting and flushing them. Each record is addressed by a
 * parent path plus Name. It opens its key lazily on first use of Key and caches the handle until
 * Dispose. Operations go through Key first and return false, an empty sequence or a default when
 * the key can't be opened, logging exceptions rather than throwing. Child records share the
 * access-control and native helpers, which AddRecord uses to copy whole key trees with security
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using EvteTo.Hub.SfdAgent.Common;
using EvteTo.Hub.SfdAgent.Diagnostics;
using EvteTo.Hub.SfdAgent.Interop.Windows;
using EvteTo.Hub.SfdAgent.Security;

namespace EvteTo.Hub.SfdAgent.Configuration
{
	public class RegistryRecord : IStateRecord, IEnumerable<IStateRecord>, IDisposable
	{
		public string Name { get; set; }

		public bool IsReadOnly
		{
			get;
			private set;
		}

		private readonly bool             _create;
		private readonly string           _parentPath;
		private          RegistryKey      _key;
		private readonly IAccessControl   accessControl;
		private readonly IAdvApi32        advApi32;
		private readonly bool             _volatile;
		private readonly RegistrySecurity _security;
		/// <summary>
		/// One handle to the local machine hive in the default view, opened on first use and shared
		/// by all records; it is never disposed.
		/// </summary>
		private static readonly Lazy<RegistryKey> BaseKey = new Lazy<RegistryKey>(() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default));

		public RegistryRecord(IAccessControl accessControl, IAdvApi32 advApi32, string parentPath, string name, bool readOnly = false,
			bool create = false, RegistrySecurity security = null, bool isVolatile = false
			)
		{
			this.accessControl = accessControl;
			this.advApi32      = advApi32;
			_parentPath        = parentPath;

			// The trailing backslash lets Path join parent and name directly, e.g. parent "A\B"
			// and name "C" give "A\B\C"; an empty parent stays empty, so a top-level name stands
			// alone.
			if(!_parentPath.IsNullOrEmpty() && !_parentPath.EndsWith("\\"))
				_parentPath += "\\";

			Name        = name;
			IsReadOnly  = readOnly;
			_create     = create;
			_volatile   = isVolatile;
			_security   = security;
		}

		public RegistryKey Key
		{
			get
			{
				try
				{

					// A null _key means the key was never opened or the last open failed, so every
					// access after a failure tries again.
					if(_key != null)
						return _key;
					
					// Volatile keys are always created read-write whatever IsReadOnly says, and as
					// volatile keys they live in memory and are not kept across a restart.
					if(_volatile)
					{
						_key = BaseKey.Value.CreateSubKey(Path, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile);
						return _key;
					}

					if(_create)
					{
						// With a security descriptor the key is created read-write regardless of
						// IsReadOnly. Without one, a read-only record still creates the key but
						// gets a non-writable handle.
						_key = _security == null ? BaseKey.Value.CreateSubKey(Path, !IsReadOnly) : BaseKey.Value.CreateSubKey(Path, RegistryKeyPermissionCheck.ReadWriteSubTree, _security);
					}
					else
					{
						// OpenSubKey returns null for a missing key, which Exists and every other
						// member read as absence.
						_key = BaseKey.Value.OpenSubKey(Path, !IsReadOnly);
					}

					return _key;

				}
				catch(Exception ex)
				{
					Logger.TraceSource.Error($@"Exception, Path: {Path}, {ex}");
				}
				return null;
			}

		}
		public bool Exists() => Key != null;

		public bool HasValue(string name)
		{
			try
			{
				if(Key == null)
					return false;

				// GetValueKind throws IOException for a missing value, which is caught below as
				// false; the kinds None and Unknown also count as no value.
				return Key.GetValueKind(name) is var kind && kind != RegistryValueKind.None && kind != RegistryValueKind.Unknown;
			}
			catch(IOException)
			{
				return false;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}\{name}, {ex}");
			}
			return false;
		}

		public T GetValue<T>(string name, T defaultValue = default(T))
		{
			return GetValue(name, out T value) ? value : defaultValue;
		}


		private bool GetValue(string name, out object value)
		{
			try
			{
				if(Key == null)
				{
					value = null;
					return false;
				}

				// A null result counts as found only when HasValue confirms the value exists with
				// a known kind.
				value = Key.GetValue(name);
				return value != null || HasValue(name);

			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}\{name}, {ex}");
			}
			value = null;
			return false;
		}


		public bool GetValue<T>(string name, out T value)
		{
			if(!GetValue(name, out object result))
			{
				value = default(T);
				return false;
			}
			try
			{
				// A value CastTo can't convert is logged and reported as missing, so
				// GetValue<T>(name, defaultValue) then returns the default.
				value = result.CastTo<T>();
				return true;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}\{name}, {ex}");
			}
			value = default(T);
			return false;

		}

		public bool SetValue<T>(string name, T value)
		{
			Logger.TraceSource.Information($@"Writing to '{Path}\{name}' ({typeof(T)})");

			// A null value is refused before any write. The log line above is still written even
			// when nothing is stored.
			if(Key == null || name == null || value == null)
				return false;

			try
			{
				var type  = typeof(T);
				var storedValue = (object)value;

				// Enums are written as their underlying integer; every possible underlying type
				// lands in one of the integer branches below.
				if(type.IsEnum)
				{
					type  = Enum.GetUnderlyingType(type);
					storedValue = Convert.ChangeType(value, type);
				}


				if(storedValue is long lValue)
				{
					Key.SetValue(name, lValue, RegistryValueKind.QWord);
				}
				else if(storedValue is ulong ulValue)
				{
					// Unsigned values keep their bit pattern in the signed slot. Under the default
					// unchecked conversion, ulong.MaxValue is written as QWord -1 and
					// uint.MaxValue as DWord -1.
					Key.SetValue(name, (long)ulValue, RegistryValueKind.QWord);
				}
				else if(storedValue is uint uiValue)
				{
					Key.SetValue(name, (int)uiValue, RegistryValueKind.DWord);
				}
				else if(storedValue is byte || storedValue is sbyte || storedValue is ushort || storedValue is short || storedValue is int)
				{
					Key.SetValue(name, storedValue, RegistryValueKind.DWord);
				}
				else
				{
					// Remaining types get the kind RegistryKey chooses. Strings, string arrays and
					// byte arrays map to their own kinds, and other objects, such as bool, are
					// stored as their string text.
					Key.SetValue(name, value);
				}
				return true;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($"Exception writing to '{Path}\\{name}' ({typeof(T)}): " + ex);
			}

			return false;
		}

		public bool DeleteValue(string name)
		{
			if(Key == null || string.IsNullOrEmpty(name))
				return false;

			try
			{
				Logger.TraceSource.Information("Deleting value '" + Path + "\\" + name + "'");
				// Passing false makes a missing value no error, so deleting an absent value still
				// returns true.
				Key.DeleteValue(name, false);
				return true;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception deleting '{Path}\{name}': {ex}");
			}
			return false;
		}

		public IEnumerable<(string Name,object Value)> GetValues()
		{


			if(Key == null)
				yield break;

			string[] names = Array.Empty<string>();
			try
			{
				names = Key.GetValueNames();
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}, {ex}");
			}


			// Values are read as the caller enumerates, outside the try, so an exception from
			// GetValue here reaches the caller.
			foreach(var name in names)
				yield return (name, Key.GetValue(name));
		}

		public bool Delete()
		{
			if(Key == null)
				return false;

			try
			{
				Logger.TraceSource.Information("Deleting key '" + Path + "'");
				// The record's own handle is closed and not reset, so Key keeps returning the
				// closed handle afterwards. The deletion goes through a writable parent handle
				// opened from the base key.
				Key.Close();

				var parent = BaseKey.Value.OpenSubKey(_parentPath, true);
				if(parent == null) {
					Logger.TraceSource.Error("Unable to open parent key " + _parentPath + " for " + Name + ".");
					return false;
				}
				using (parent) {
					parent.DeleteSubKeyTree(Name, false);
					parent.Flush();
				}

				return true;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception writing to '{Path}': {ex}");
			}

			return false;
		}

		public bool DeleteRecord(string name)
		{
			if(Key == null)
				return false;

			try
			{
				Logger.TraceSource.Information("Deleting child '" + Path + "\\" + name + "'");

				// Passing false tolerates a missing child, which still returns true.
				Key.DeleteSubKeyTree(name, false);

				return true;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}\{name}, {ex}");
			}
			return false;
		}

		public bool HasRecord(string name)
		{

			if(Key == null)
				return false;

			try
			{
				// Comparing without case matches how the registry compares key names.
				return Key.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase);
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}\{name}, {ex}");
			}

			return false;
		}

		public bool GetRecord(string name, bool readOnly, out IStateRecord record)
		{
			// The child is opened without create, so Exists reports whether the key is already
			// there; on false, record is set to null.
			record = new RegistryRecord(accessControl, advApi32, Path, name, readOnly);
			if(record.Exists())
			{
				return true;
			}

			record = null;
			return false;
		}

		/// <summary>
		/// The child is created if missing, writable, with default security and not volatile.
		/// </summary>
		public IStateRecord GetOrCreateRecord(string name) => new RegistryRecord(accessControl, advApi32, Path, name, create: true);

		public bool AddRecord(IStateRecord record)
		{
			try
			{
				Logger.TraceSource.Information($@"Adding record. Name: ""{record.Name}"" to ""{Path}"". Is registry record: {record is RegistryRecord}");

				// A registry source is copied natively as a whole tree under this key, named after
				// the source. Its security is built for the ACL user of the source's store; if
				// that lookup fails, security is still requested with whatever account it
				// returned.
				if(record is RegistryRecord sourceKey)
				{
					if(!StateStore.GetAclUser(StateStore.GetStoreName(sourceKey.Path), out var account))
					{
						Logger.TraceSource.Information("No Acl Users: GetAclUser(" + sourceKey.Path + ").");
					}

					if(!accessControl.GetRegistrySecurity(account, true, out var registrySecurity))
					{
						Logger.TraceSource.Error("Failed creating security attributes for user: " + account?.Value);
						return false;
					}

					if(!advApi32.RegistryCopyTree(sourceKey.Key, Key, record.Name, registrySecurity))
					{
						Logger.TraceSource.Error("RegCopyTree(" + sourceKey.Path + ", " + Path + ") failed.");
						return false;
					}
					// A failure to reset security on the copy is only logged; the copy stays and
					// the method still returns true.
					if(!accessControl.ResetRegistrySecurity(Path + "\\" + record.Name, false))
					{
						Logger.TraceSource.Error("ResetRegistrySecurity(" + Path + "\\" + record.Name + ") failed.");
					}
					
					return true;
				}

				// Other sources are copied value by value, then child by child through recursion,
				// using this record's security. The results of those writes are not checked, so a
				// partial copy still returns true.
				using(var key = new RegistryRecord(accessControl, advApi32, Path, record.Name, create: true, security: _security))
				{
					foreach(var (name, value) in record.GetValues())
						key.SetValue(name, value);

					// Each child from GetRecords holds its own handle and is disposed once copied.
					foreach(var child in record.GetRecords(true)) using(child) 
						key.AddRecord(child);
				}

				return true;
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}\{record?.Name}, {ex}");
			}
			
			return false;
		}

		public bool Save()
		{
			if(Key == null)
				return false;

			try
			{
				var sw = new Stopwatch();
				sw.Start();
				// Flush forces pending changes for the key to disk; the elapsed time is logged.
				Key.Flush();
				sw.Stop();

				Logger.TraceSource.Information($@"Saved to registry in {sw.Elapsed.TotalSeconds:0.###} seconds. Path: {Path}");
				return true;

			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}, {ex}");
			}

			return false;
		}

		/// <summary>
		/// Children are created lazily as the sequence is enumerated, each with its own handle, and
		/// the caller owns their disposal. A failure listing names yields nothing.
		/// </summary>
		public IEnumerable<IStateRecord> GetRecords(bool readOnly)
		{


			if(Key == null)
				yield break;

			string[] names = Array.Empty<string>();
			try
			{
				names = Key.GetSubKeyNames();
			}
			catch(Exception ex)
			{
				Logger.TraceSource.Error($@"Exception, Path: {Path}, {ex}");
			}

			foreach(var name in names)
				yield return new RegistryRecord(accessControl, advApi32, Path, name, readOnly);
		}

		/// <summary>
		/// TrimEnd drops the separator when Name is empty, e.g. parent "A\B\" and an empty name
		/// give "A\B".
		/// </summary>
		public string Path => (_parentPath + Name).TrimEnd('\\');
		public override string ToString() => Path;

		#region IEnumerable<IStateRecord>
		/// <summary>
		/// Plain enumeration yields read-only children.
		/// </summary>
		public IEnumerator<IStateRecord> GetEnumerator() => GetRecords(true).GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		#endregion


		#region IDisposable
		/// <summary>
		/// Dispose goes through Key, so a record whose key was never opened first tries to open it,
		/// or create it when built with create or isVolatile, and then disposes it.
		/// </summary>
		public void Dispose() => Key?.Dispose();
		#endregion
	}
}
