/*
 * Produces a GUID identifying this machine, computed once and cached for the process. The static
 * constructor applies command-line overrides. The first call to GetMachineId or GetLastMachineId
 * runs GetOrGenerateMachineId under _lock, trying in turn a string cached in the current user's
 * registry, the WMI product UUID, a GUID derived from a network adapter address, and finally a
 * random GUID, and rejecting any candidate found in the blacklist. The blacklist is built lazily
 * from a command-line option and a JSON settings entry, and the chosen GUID is written back to the
 * registry for later runs.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Win32;

using Base;
using Eldelin.JSONExtensions;

namespace Eldelin {
	public static class MachineId {
		/// <summary>
		/// Guards the one-time initialisation in GetMachineId and GetLastMachineId and the list
		/// fill in GetAllInterfaceIds.
		/// </summary>
		static object _lock = new object();
		static bool _didinit = false;
		static Guid? _machineid = null;
		/// <summary>
		/// Set only when the cached registry value maps to a blacklisted GUID, so callers can learn
		/// which cached ID was replaced.
		/// </summary>
		static Guid? _lastmachineid = null;
		static HashSet<Guid> blacklistedMachineIdGuids = null;
		/// <summary>
		/// Appended to with each non-blacklisted adapter address string on every call of
		/// GetPhysicalAddress.
		/// </summary>
		static List<string> allInterfaceGuidStrings = new List<string>( );
		static bool _checkedForBlacklistArgument = false;

		/// <summary>
		/// savemachineidaddress writes the raw adapter address to the registry, and
		/// forcemachineidaddress presets the ID from the adapter address. overridemachineid is
		/// applied last and wins over both; it is parsed as a GUID or, failing that, mapped with
		/// Utils.StringToGuid. A preset ID still goes through the blacklist checks in
		/// GetOrGenerateMachineId.
		/// </summary>
		static MachineId() {
			var o = EldelinCommandLine.Get( "overridemachineid" );
			if( EldelinCommandLine.Get( "savemachineidaddress" ) != null )
				SaveLastAddressOrGUIDString( GetPhysicalAddress() );
			if( EldelinCommandLine.Get( "forcemachineidaddress" ) != null )
				_machineid = GetPhysicalAddressGuid();
			
			if( o != null ) {
				_machineid = null;
				try {
					_machineid = Guid.Parse( o );
				} catch( Exception e ) {
					DEBUG( string.Format( "Cannot parse override string as GUID: {0}. Using as string instead. Exception: {1}", o, e ) );
				}
				if( !_machineid.HasValue )
					_machineid = Utils.StringToGuid( o );
			}
			Bits.AddRequestPrefix("zalsabex.base.");
		}

		/// <summary>
		/// Both logging hooks have empty bodies, so every DEBUG and WARNING message in this class
		/// is discarded.
		/// </summary>
		public static void DEBUG( string s ) {
		}

		public static void WARNING( string s ) {
		}

		/// <summary>
		/// Returns the first non-null UUID property among the WMI Win32_ComputerSystemProduct
		/// instances, mapped through Utils.StringToGuid, or null when there is none or the query
		/// throws.
		/// </summary>
		static Guid? GetWindowsUUID() {
			try {
				ManagementClass win32OsClass = new ManagementClass( "Win32_ComputerSystemProduct" );
				ManagementObjectCollection moc_cs_product = win32OsClass.GetInstances();
				foreach( ManagementObject mo_cs_product in moc_cs_product ) {
					var uuid = mo_cs_product.Properties[ "UUID" ]?.Value?.ToString();
					if( uuid != null )
						return Utils.StringToGuid(uuid);
				}
			} catch( Exception e ) {
				WARNING( string.Format( "Failed to read Windows uuid: {0}", e ));
			}
			return null;
		}

		/// <summary>
		/// Each stage runs only while the ID is still missing or blacklisted, so the first
		/// acceptable source wins. No check follows the random GUID, so it is accepted as is.
		/// </summary>
		static Guid GetOrGenerateMachineId() {
			if( !_machineid.HasValue || MachineIdIsBlacklisted( _machineid ) ) {
				// Try to get the cached GUID from the registry.
				var idstr = GetLastAddressOrGUIDString();
				if (idstr != null) {
					DEBUG("Retrieved cached string: " + idstr);

					Guid guid;
					// A cached value may be a GUID string or a raw address string, such as one
					// saved by savemachineidaddress; an address fails TryParse and is mapped with
					// Utils.StringToGuid instead.
					if (Guid.TryParse(idstr, out guid))
					{
						DEBUG("Found cached GUID: " + idstr);
						_machineid = guid;
					}
					else
					{
						// This could happen if somehow we cached something that was not a physical address.
						WARNING("Failed to parse " + idstr + " as GUID. Parsing as physical address.");
						_machineid = Utils.StringToGuid(idstr);
					}

					// Records the blacklisted cached ID before the later stages overwrite
					// _machineid.
					if( MachineIdIsBlacklisted( _machineid ) )
						_lastmachineid = _machineid;
				}
			}

			// Use the modern way of getting a card UUID.
			if( !_machineid.HasValue || MachineIdIsBlacklisted( _machineid ) ) {
				_machineid = GetWindowsUUID();

				if( _machineid.HasValue )
					DEBUG( string.Format( "Found viable Windows ID: {0}", _machineid ) );
			}

			if( !_machineid.HasValue || MachineIdIsBlacklisted( _machineid ) ) {
				// Fall back to the old way of generating a card uuid.
				_machineid = GetPhysicalAddressGuid();

				if( _machineid.HasValue )
					DEBUG( string.Format( "Found viable address-based ID: {0}", _machineid ) );
			}

			if( !_machineid.HasValue || MachineIdIsBlacklisted( _machineid ) ) {
				// Last resort: generate a random GUID.
				_machineid = Guid.NewGuid();

				if( _machineid.HasValue )
					DEBUG( string.Format( "Generated ID: {0}", _machineid ) );
			}

			DEBUG( string.Format( "Final machine ID: {0}", _machineid ) );

			// In either case we cache the GUID in the registry.
			//   a) If we got it from the registry then we want to rewrite it in the registry because it might not have been written in the currently supported
			//      format.
			//   b) If we generated the GUID then we want to cache it for next time.
			SaveLastGUID( _machineid.Value );

			return _machineid.Value;
		}

		/// <summary>
		/// Splits a comma-separated option into entries; a null option means it was absent and adds
		/// nothing.
		/// </summary>
		static void ParseGuidFromCommandLineOptionAndAddToBlacklist( string options ) {
			if( options != null ) {
				if( options.Contains( "," ) ) {
					foreach( var o in options.Split( ',' ) ) {
						ParseGuidFromStringAndAddToBlacklist( o );
					}
				} else {
					ParseGuidFromStringAndAddToBlacklist( options );
				}
			}
		}

		static void ParseGuidFromStringAndAddToBlacklist( string blacklist_id ) {
			if( blacklist_id != null) {
				Guid b;
				if( Guid.TryParse( blacklist_id, out b ) ) {
					// The HashSet ignores duplicates; entries that do not parse as GUIDs only
					// produce a warning.
					blacklistedMachineIdGuids.Add( b );
				} else {
					WARNING( "Cannot parse blacklisted id from string: " + blacklist_id );
				}
			}
		}

		/// <summary>
		/// The set is built once, so later calls do not see changes to the option or the JSON
		/// entry. The JSON is expected as an object with a "blacklist" array of objects, each
		/// holding a "machine_id" string; entries of any other shape are skipped with a warning.
		/// </summary>
		static HashSet<Guid> BlacklistedGuids() {
			if( blacklistedMachineIdGuids != null )
				return blacklistedMachineIdGuids;

			// The set must be assigned before the parse helpers run, because they add to this
			// field directly.
			if( blacklistedMachineIdGuids == null )
				blacklistedMachineIdGuids = new HashSet<Guid>( );

			if( !_checkedForBlacklistArgument ) {
				ParseGuidFromCommandLineOptionAndAddToBlacklist( EldelinCommandLine.Get( "blacklistmachineid" ) );
				_checkedForBlacklistArgument = true;
			}

			var machine_id_blacklist = Bits.Get( "zalsabex.base.machine_id_blacklist").GetJDictionary();
			if( machine_id_blacklist == null ) {
				WARNING( "unable to find bits for `zalsabex.base.machine_id_blacklist`");
			}
				
			var blacklist = machine_id_blacklist?.GetOptList( "blacklist" );
			if( blacklist != null ) {
				foreach( var bl in blacklist ) {
					var entry = bl as JDictionary;
					if( entry != null ) {
						var json_machine_id = entry.GetOptString( "machine_id" );
						if( json_machine_id != null ) {
							ParseGuidFromStringAndAddToBlacklist( json_machine_id );
						} else {
							WARNING( string.Format( "invalid blacklist entry '{0}'. Expected 'machine_id' property.", bl ) );
						}
					} else {
						WARNING( string.Format( "invalid blacklist entry '{0}'. Expected JSON object.", bl ) );
					}
				}
			} else {
				WARNING( "unable to parse JSON property, 'blacklist'.");
			}
			return blacklistedMachineIdGuids;
		}

		static bool MachineIdIsBlacklisted( Guid? id ) {
			if( !id.HasValue )
				return false;

			var guid      = id.Value;
			bool isblacklisted = BlacklistedGuids().Contains( guid );

			if( isblacklisted )
				DEBUG( string.Format( "Skipping blacklisted GUID: {0}", id ) );

			return isblacklisted;
		}

		/// <summary>
		/// The first call does the whole lookup, including the registry write and the network and
		/// WMI queries, while holding _lock; later calls return the cached value.
		/// </summary>
		public static Guid GetMachineId() {
			lock( _lock ) {
				if( !_didinit ) {
					GetOrGenerateMachineId();
					_didinit	= true;
				}
				return _machineid.Value;
			}
		}

		/// <summary>
		/// Null unless the cached registry ID was found blacklisted during initialisation.
		/// </summary>
		public static Guid? GetLastMachineId() {
			lock( _lock ) {
				if( !_didinit ) {
					GetOrGenerateMachineId();
					_didinit	= true;
				}
				return _lastmachineid;
			}
		}

		/// <summary>
		/// Fills the list on first use when it is empty; the list object itself is returned and is
		/// read after the lock is released.
		/// </summary>
		public static List<string> GetAllInterfaceIds() {
			lock( _lock ) {
				if( allInterfaceGuidStrings.Count == 0 )
					GetPhysicalAddressGuid();
			}
			return allInterfaceGuidStrings;
		}

		static Guid? GetPhysicalAddressGuid() {
			var addr_string = GetPhysicalAddress();
			if( addr_string != null ) {
				return Utils.StringToGuid( addr_string );
			}
			return null;
		}
		/// <summary>
		/// Considers only Ethernet, Gigabit Ethernet and Wi-Fi adapters. Each address is formatted
		/// by BitConverter.ToString as hyphen-separated hex bytes, e.g. bytes 00 1A 2B become
		/// "00-1A-2B". Returns the first address whose derived GUID is not blacklisted, or null
		/// when none qualifies.
		/// </summary>
		static string GetPhysicalAddress() {
			string retval = null;

			if (retval == null)
			{
				// Physical address based generation
				string phys_addr = null;
				Guid phys_guid;
				string ol = null; // Interface OldLowest;
				var nics = NetworkInterface.GetAllNetworkInterfaces();
	        
				foreach (var adapter in nics) {
					if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet || 
						adapter.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet || 
						adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) 
					{
						phys_addr = BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes());
						phys_guid = Utils.StringToGuid(phys_addr);
						//reject as soon as possible.
						DEBUG("GetPhysicalAddress: Found address GUID: " + phys_guid);
						if (MachineIdIsBlacklisted(phys_guid)) {
							phys_addr = null;
							continue;
						}

						if (ol == null)
							ol = phys_addr;
						allInterfaceGuidStrings.Add (phys_addr);// add all other interfaces for blacklisting
					}
				}
				if (ol != null) {
					phys_addr = ol;
				}

				retval = phys_addr;
			}

			return retval;
		}

		static string GetLastAddressOrGUIDString() {
			try {
				// Reads the physical_address value from two keys under HKCU\Software, the first
				// key before the second. Any registry error, such as a missing Software key, is
				// swallowed and falls through to the live adapter address.
				RegistryKey originalsls = Registry.CurrentUser.OpenSubKey( "Software" ).OpenSubKey( "Eldelin" );
				if( originalsls != null ) {
					var retval = originalsls.GetValue( "physical_address" );
					if( retval != null ) return retval.ToString().Trim();
				}

				RegistryKey sls = Registry.CurrentUser.OpenSubKey( "Software" ).OpenSubKey( "Windows-SLS" );
				if( sls != null ) {
					var retval = sls.GetValue( "physical_address" );
					if( retval != null ) return retval.ToString().Trim();
				}
			} catch {
			}
			return GetPhysicalAddress();
		}

		static void SaveLastGUID( Guid guid ) {
			SaveLastAddressOrGUIDString( guid.ToString() );
		}

		static void SaveLastAddressOrGUIDString( string addressOrGuid ) {
			DEBUG( "Caching string: " + addressOrGuid );
			// Always writes to the second of the two keys read above, creating it if missing;
			// unlike the reads, failures here are not caught.
			Registry.CurrentUser.OpenSubKey( "Software", true ).CreateSubKey( "Windows-SLS" ).SetValue( "physical_address", addressOrGuid );
		}
	}
}
