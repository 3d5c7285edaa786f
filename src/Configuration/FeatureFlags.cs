/*
 * Reads and writes boolean feature flags in two places: named values in the common settings store,
 * reached through Settings, and values under a fixed key in the local machine registry.
 * UpdateFeatureFlags links the two. It runs only as administrator, derives the notifications flag
 * from a registry value and agent flags, and seeds the detection-jobs flag once. GetSeqUrl is
 * static and stands apart. It reads a server URL from the same registry key and returns it only if
 * a TCP connection to it succeeds.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Win32;
using EvteTo.Hub.SfdAgent.Common;
using EvteTo.Hub.SfdAgent.Diagnostics;
using EvteTo.Hub.SfdAgent.Security;

namespace EvteTo.Hub.SfdAgent.Configuration
{
    public class FeatureFlags
    {
        /// <summary>
        /// Sfx, HubV1Notifications and RunDetectionJobs name settings-store values. Hub is the one
        /// value read from the registry key. HubTestHost and DisableHubAutoEnable are checked
        /// through ISfdFlags.
        /// </summary>
        private const    string Sfx                  = "Feature.Sfx";
        private const    string HubV1Notifications   = "Feature.HubV1Notifications";
        private const    string RunDetectionJobs     = "Feature.RunDetectionJobs";
        private const    string Hub                  = "SfdDeploymentStatus";
        private const    string HubTestHost          = "HubTestHost";
        private const    string DisableHubAutoEnable = "DisableHubAutoEnable";
        private const    string FeatureRegPath       = @"SOFTWARE\LANVAREN\Feature";

        private readonly Settings                settings;
        private readonly ISfdFlags               sfdFlags;
        private readonly IWindowsIdentity        windowsIdentity;
        /// <summary>
        /// Each property reads its flag from the store on every access; nothing is cached.
        /// </summary>
        public           bool IsSfxEnabled             => IsFeatureEnabled( Sfx             );
        public           bool IsHubV1NotificationsEnabled => IsFeatureEnabled( HubV1Notifications );
        public           bool IsRunDetectionJobsEnabled => IsFeatureEnabled( RunDetectionJobs );

        public FeatureFlags(Settings settings, ISfdFlags sfdFlags, IWindowsIdentity windowsIdentity)
        {
            this.settings        = settings;
            this.sfdFlags        = sfdFlags;
            this.windowsIdentity = windowsIdentity;
        }

        public bool SetHubV1NotificationsEnabled(bool enable) => SetFeatureFlag( HubV1Notifications, enable );
        public bool SetSfxEnabled             (bool enable) => SetFeatureFlag( Sfx,         enable );
        public bool ClearFeatureFlag(string feature) => settings.DeleteValue( feature );

        /// <summary>
        /// The store's result is returned unchanged, and the new value or the failure is logged, so
        /// callers can rely on the bool alone.
        /// </summary>
        public bool SetFeatureFlag(string feature, bool enable = true)
        {
            var lReturn = settings.SetValue( feature, enable );

            if (lReturn)
            {
                Logger.TraceSource.Information($"Feature flag updated: Flag: {feature}, Value: {enable}");
                return lReturn;
            }

            Logger.TraceSource.Error($"Unable to set feature flag. {feature}: {enable}");
            return lReturn;
        }

        public bool IsFeatureEnabled(string feature)
        {
            // A missing value, one that can't be read as bool, or a stored false all give false;
            // only a stored true gives true.
            return settings.GetValue<bool>( feature, out var value ) && value;
        }

        /// <summary>
        /// This checks whether a feature flag is set at all,
        /// either enabled or disabled
        /// </summary>
        public bool IsFeatureEnabledOrDisabled(string feature) => settings.HasValue( feature );

        /// <summary>
        /// A missing key, a missing value or any exception gives false; exceptions are logged, not
        /// thrown.
        /// </summary>
        public bool IsHubFeatureFlagEnabled(string name)
        {
            try
            {
                // The registry view follows process bitness, with IntPtr.Size 8 meaning a 64-bit
                // process, so a 32-bit process reads the 32-bit view.
                using( var localMachine = IntPtr.Size == 8 ? RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64 ) : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using( var regKey = localMachine.OpenSubKey( FeatureRegPath , false ) )
                    {
                        if ( regKey != null ) return regKey.GetValue( name )?.CastTo<bool>() ?? false;
                    }
                }
            }
            catch( Exception ex )
            {
				Logger.TraceSource.Error( ex );
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the write completes; otherwise it logs the exception and a
        /// warning and returns false.
        /// </summary>
        public bool SetHubFeatureFlag(string name, bool value)
        {
			Logger.TraceSource.Information($"Setting {name} value in agent feature store.");

            try
            {
                using ( var localMachine = IntPtr.Size == 8 ? RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry64) : RegistryKey.OpenBaseKey( RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    // CreateSubKey opens the key writable and creates it if absent, so the first
                    // write also makes the key. The bool is passed as an object, so RegistryKey
                    // stores it as a string value.
                    using( var regKey = localMachine.CreateSubKey( FeatureRegPath, true ) ) 
                        regKey.SetValue( name, value );

                }
                return true;
            }
            catch(Exception ex)
            {
                Logger.TraceSource.Error(ex);
            }
			Logger.TraceSource.Warning($@"Problem setting {name} value in agent feature store.");

            return false;
        }

		public void UpdateFeatureFlags()
		{
            try 
            {
                // A non-admin run returns here before any flag is read or written.
                if ( !windowsIdentity.IsRunningAsAdministrator() )
                {
                    Logger.TraceSource.Information("Not admin ignoring.");
                    return;
                }
                Logger.TraceSource.Information("Auto enabling feature flags");

                var hubEnabled     = IsHubFeatureFlagEnabled( Hub );
                var hubTestEnabled = sfdFlags.HasFlag( HubTestHost );

                // DisableHubAutoEnable skips only the notifications update; the RunDetectionJobs
                // step below still runs.
                if ( sfdFlags.HasFlag( DisableHubAutoEnable ) )
                {
                    Logger.TraceSource.Information($"Not Updating. Hub Enabled: {hubEnabled}, HubTestHost Enabled: {hubTestEnabled}, DisableHubAutoEnable: true");
                }
                else
                {
                    Logger.TraceSource.Information($"Updating. Hub Enabled: {hubEnabled}, HubTestHost Enabled: {hubTestEnabled}, DisableHubAutoEnable: false");
                    // Either source turns notifications on, e.g. registry Hub false and
                    // HubTestHost present gives true. With both off the flag is written as false,
                    // so an earlier true is overwritten.
                    SetHubV1NotificationsEnabled( hubTestEnabled | hubEnabled );
                }

                // Enable RunDetectionJobs only if flag is not
                // set. If the flag is set, assume that this is
                // intentional, e.g. the flag has been set to false
                // by deployer
                if ( IsFeatureEnabledOrDisabled( RunDetectionJobs ) )
                    Logger.TraceSource.Information($"Not enabling RunDetectionJobs FF. Flag already set to: {IsFeatureEnabled( RunDetectionJobs )}" );
                else
                    SetFeatureFlag( RunDetectionJobs, true );
            }
            catch( Exception ex ) 
            {
                // Any exception, including one from the admin check, is logged and swallowed, so
                // callers never see a failure.
                Logger.TraceSource.Error( ex );
            }
        }

        /// <summary>
        /// Picks the view with Environment.Is64BitOperatingSystem, unlike the instance methods,
        /// which go by process bitness. Returns null when the key or the value is missing or when
        /// reading fails; a non-string value, for instance, makes the cast throw and is caught.
        /// </summary>
        public static string GetSeqUrl()
        {
            string seqUrl = null;

            try
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
                {
                    using (var regKey = localMachine.OpenSubKey(FeatureRegPath))
                    {
                        var valueNames = regKey?.GetValueNames();
                        if (valueNames == null || valueNames.Length == 0 || valueNames.Contains("SeqServerUrl") == false)
                        {
                            return null;
                        }

                        // The fallback URL applies only if the listed value reads back as null.
                        seqUrl = (string)regKey.GetValue("SeqServerUrl") ?? "http://localhost:5341";
                    }
                }

            }
            catch (Exception)
            {
                return null;
            }

            try
            {
                // Opens and immediately closes a TCP connection as a reachability probe, and
                // Connect blocks until it succeeds or fails. An unparsable URL also lands in the
                // catch, so the caller gets null in both cases.
                using (var client = new TcpClient())
                {
                    var uri = new Uri(seqUrl);
                    var host = uri.Host;
                    var port = uri.Port;
                    client.Connect(host, port);
                }
            }
            catch (Exception)
            {
                Logger.TraceSource.Warning($"Seq Url configured but not listening on: {seqUrl}");
                return null;
            }

            return seqUrl;
        }
    }

    /// <summary>
    /// Each key name is Prefix joined with a suffix, so all share the same leading text.
    /// </summary>
    public static class OmaDm
    {
        public const string Prefix = "OMADM::";
        public static readonly string AccountId = Prefix + "AccountID";
        public static readonly string TargetedUserSid = Prefix + "TargetedUserSID";
    }
}
