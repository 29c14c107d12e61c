/*
 * Tests SNMP on the device selected in the monitored-devices list by trying credentials in a fixed
 * order and stopping at the first query that returns system information. The order is:
 * device-specific portal credentials, then the portal device community, then site vault
 * credentials, then local communities. The portal configuration is fetched once through the cloud
 * client and read by the first three steps. A successful SNMPv2c attempt stores the working
 * community on the device and saves the device list, while an SNMPv3 success is only reported.
 * When every attempt fails, the running attempt count is shown in a warning.
 */
using Newtonsoft.Json;
using Serilog;
using ValbeNia.Core.Interfaces;
using ValbeNia.Discovery;

namespace ValbeNia;
public partial class MainForm : Form
{
    /// <summary>
    /// Any exception from the awaited calls is caught by the outer handler, so none escapes this
    /// async void event handler.
    /// </summary>
    private async void MnuTestSnmp_Click(object? sender, EventArgs e)
    {
        if (lvMonitoredDevices.SelectedItems.Count == 0)
        {
            MessageBox.Show("Please select a device to test SNMP.", "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The list item's Tag carries the device id. A null Tag is looked up as an empty id, and a
        // null result or a missing monitoring manager ends in the error box below.
        var deviceId = lvMonitoredDevices.SelectedItems[0].Tag?.ToString();
        var device = _monitoringManager?.GetDevice(deviceId ?? "");
        if (device == null)
        {
            MessageBox.Show("Could not find device.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        LogMessage($"Testing SNMP on {device.IpAddress}...");

        // A fresh discovery instance is built on each click from the current discovery and SNMP
        // settings.
        var snmpDiscovery = new SnmpDiscovery(_configManager.CurrentConfig.Discovery, _configManager.CurrentConfig.Snmp, Log.Logger);
        // Counts only queries actually sent. Credentials skipped for an empty user or community
        // are not counted.
        int attemptCount = 0;

        try
        {
            // Step 1: Check device credentials from portal config
            ConfigUpdateResult? portalConfig = null;
            // Without a cloud client, portalConfig stays null, so steps 2 to 4 are skipped and
            // only local communities are tried.
            if (_cloudClient != null)
            {
                LogMessage("  Fetching credentials from portal...");
                portalConfig = await _cloudClient.FetchConfigurationAsync();
                if (portalConfig?.Success == true)
                    LogMessage($"  Portal returned {portalConfig.Devices?.Count ?? 0} devices");
                else
                    LogMessage("  Could not fetch portal config, using local credentials only");
            }

            // The portal id is compared in its string form with the local device id, so both must
            // be formatted the same way to match.
            var deviceInPortal = portalConfig?.Devices?.FirstOrDefault(d => d.Id.ToString() == device.Id);

            // Step 2: Try device-specific portal credentials
            if (deviceInPortal?.Credentials?.Snmp != null)
            {
                var cred = deviceInPortal.Credentials.Snmp;

                // SNMPv3
                if (cred.Version == "v3" && !string.IsNullOrEmpty(cred.User))
                {
                    attemptCount++;
                    // A missing private key selects authNoPriv. For example, PrivKey "" gives
                    // authNoPriv, while any non-empty key gives authPriv.
                    var securityLevel = string.IsNullOrEmpty(cred.PrivKey) ? "authNoPriv" : "authPriv";
                    LogMessage($"  Trying device SNMPv3 (user: {cred.User}, level: {securityLevel})...");

                    // Null protocols fall back to MD5 and AES, and null keys become empty strings.
                    var result = await snmpDiscovery.GetSystemInfoV3Async(device.IpAddress,
                        cred.User,
                        cred.AuthProtocol ?? "MD5",
                        cred.AuthKey ?? "",
                        cred.PrivProtocol ?? "AES",
                        cred.PrivKey ?? "",
                        securityLevel);

                    // A non-empty result means success. Unlike the v2c paths, a v3 success leaves
                    // the device's stored SNMP settings unchanged and does not save.
                    if (result.Count > 0)
                    {
                        ShowSnmpSuccess(device, result, $"Device SNMPv3 (user: {cred.User})");
                        return;
                    }
                }
                else if (cred.Version == "v2c" && !string.IsNullOrEmpty(cred.Community))
                {
                    attemptCount++;
                    LogMessage($"  Trying device SNMPv2c credential...");

                    var result = await snmpDiscovery.GetSystemInfoAsync(device.IpAddress, cred.Community);
                    if (result.Count > 0)
                    {
                        // Recording the working community and saving the device list lets later
                        // monitoring reuse it.
                        device.SnmpEnabled = true;
                        device.SnmpCommunity = cred.Community;
                        _monitoringManager?.SaveDevices();
                        ShowSnmpSuccess(device, result, $"Device SNMPv2c credential");
                        return;
                    }
                }
            }

            // Step 3: Try device community from portal
            if (!string.IsNullOrEmpty(deviceInPortal?.SnmpCommunity) && deviceInPortal.SnmpCommunity != "public")
            {
                // "public" is excluded here because step 5 always tries it.
                attemptCount++;
                LogMessage($"  Trying portal device community...");

                var result = await snmpDiscovery.GetSystemInfoAsync(device.IpAddress, deviceInPortal.SnmpCommunity);
                if (result.Count > 0)
                {
                    device.SnmpEnabled = true;
                    device.SnmpCommunity = deviceInPortal.SnmpCommunity;
                    _monitoringManager?.SaveDevices();
                    ShowSnmpSuccess(device, result, "Portal device community");
                    return;
                }
            }

            // Step 4: Try site credentials from vault
            if (portalConfig?.Settings != null && portalConfig.Settings.ContainsKey("site_credentials"))
            {
                // This inner try makes a malformed vault entry only log a message and fall through
                // to the local communities.
                try
                {
                    // Serializing the loosely typed settings value and then deserializing it
                    // converts it into typed SiteCredential objects.
                    var vaultJson = JsonConvert.SerializeObject(portalConfig.Settings["site_credentials"]);
                    var vaultCreds = JsonConvert.DeserializeObject<List<SiteCredential>>(vaultJson);

                    if (vaultCreds != null)
                    {
                        // Entries are tried in list order. Types other than snmp_v3 and snmp_v2c
                        // are ignored.
                        foreach (var vaultCred in vaultCreds)
                        {
                            if (vaultCred.Type == "snmp_v3" && vaultCred.Credentials != null)
                            {
                                // A missing key falls back to a default: empty user, MD5, AES,
                                // empty keys, and authNoPriv. An entry whose user ends up empty is
                                // skipped without counting an attempt.
                                var user = vaultCred.Credentials.ContainsKey("user") ? vaultCred.Credentials["user"]?.ToString() : "";
                                var authProto = vaultCred.Credentials.ContainsKey("auth_protocol") ? vaultCred.Credentials["auth_protocol"]?.ToString() : "MD5";
                                var authKey = vaultCred.Credentials.ContainsKey("auth_key") ? vaultCred.Credentials["auth_key"]?.ToString() : "";
                                var privProto = vaultCred.Credentials.ContainsKey("priv_protocol") ? vaultCred.Credentials["priv_protocol"]?.ToString() : "AES";
                                var privKey = vaultCred.Credentials.ContainsKey("priv_key") ? vaultCred.Credentials["priv_key"]?.ToString() : "";
                                var secLevel = vaultCred.Credentials.ContainsKey("security_level") ? vaultCred.Credentials["security_level"]?.ToString() : "authNoPriv";

                                if (!string.IsNullOrEmpty(user))
                                {
                                    attemptCount++;
                                    LogMessage($"  Trying vault '{vaultCred.Name}' SNMPv3 (user: {user})...");

                                    var result = await snmpDiscovery.GetSystemInfoV3Async(device.IpAddress,
                                        user, authProto ?? "MD5", authKey ?? "", privProto ?? "AES", privKey ?? "", secLevel ?? "authNoPriv");

                                    if (result.Count > 0)
                                    {
                                        ShowSnmpSuccess(device, result, $"Vault '{vaultCred.Name}' SNMPv3");
                                        return;
                                    }
                                }
                            }
                            else if (vaultCred.Type == "snmp_v2c" && vaultCred.Credentials != null)
                            {
                                // An entry with a missing or empty community is skipped.
                                var community = vaultCred.Credentials.ContainsKey("community") ? vaultCred.Credentials["community"]?.ToString() : "";
                                if (!string.IsNullOrEmpty(community))
                                {
                                    attemptCount++;
                                    LogMessage($"  Trying vault '{vaultCred.Name}' SNMPv2c...");

                                    var result = await snmpDiscovery.GetSystemInfoAsync(device.IpAddress, community);
                                    if (result.Count > 0)
                                    {
                                        device.SnmpEnabled = true;
                                        device.SnmpCommunity = community;
                                        _monitoringManager?.SaveDevices();
                                        ShowSnmpSuccess(device, result, $"Vault '{vaultCred.Name}' SNMPv2c");
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception vaultEx)
                {
                    LogMessage($"  Error parsing vault credentials: {vaultEx.Message}");
                }
            }

            // Step 5: Try local agent communities
            var communitiesToTry = new List<string>();
            // The device's own community goes first unless it is "public", then the configured
            // communities follow, and "public" is appended only if absent. For example, device "x"
            // with config ["public","y"] gives ["x","public","y"].
            if (!string.IsNullOrEmpty(device.SnmpCommunity) && device.SnmpCommunity != "public")
                communitiesToTry.Add(device.SnmpCommunity);
            if (_configManager.CurrentConfig?.Discovery?.SnmpCommunities != null)
                communitiesToTry.AddRange(_configManager.CurrentConfig.Discovery.SnmpCommunities);
            if (!communitiesToTry.Contains("public"))
                communitiesToTry.Add("public");

            // Distinct keeps the first occurrence, so a configured copy of the device's community
            // is not queried twice.
            communitiesToTry = communitiesToTry.Distinct().ToList();

            foreach (var community in communitiesToTry)
            {
                attemptCount++;
                // Communities other than "public" are masked in both the log and the success
                // label.
                LogMessage($"  Trying local community: {(community == "public" ? "public" : "****")}...");

                var result = await snmpDiscovery.GetSystemInfoAsync(device.IpAddress, community);
                if (result.Count > 0)
                {
                    device.SnmpEnabled = true;
                    device.SnmpCommunity = community;
                    _monitoringManager?.SaveDevices();
                    ShowSnmpSuccess(device, result, $"Local community '{(community == "public" ? "public" : "****")}'");
                    return;
                }
            }

            // All failed
            LogMessage($"  SNMP FAILED - {attemptCount} attempt(s) all failed for {device.IpAddress}");
            // Reached only after every attempt returned nothing. Since "public" is always in the
            // local list, the count here is at least one.
            MessageBox.Show($"SNMP test failed for {device.IpAddress}.\n\n" +
                          $"Tried {attemptCount} credential(s) (portal + vault + local).\n" +
                          $"Check that SNMP is enabled on the device and credentials are correct.",
                "SNMP Test Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            // Catches failures from the portal fetch or any SNMP query outside the vault block,
            // ending the test at that point.
            LogMessage($"SNMP test error: {ex.Message}");
            MessageBox.Show($"SNMP test error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
