// Part of the backend server stand-in (stubs/BackendServer): teams and their licences, devices
// and trials (RMP API), incidents, maintenance, sign-in request tokens and analytics (public API),
// and the motion library's organizations, carts and orders.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public partial class Server
    {
        private static readonly Dictionary<string, string> s_roleLists = new Dictionary<string, string>
        {
            { "OWNER", "rmp_owners" }, { "BILLING_ADMIN", "rmp_billing_admins" }, { "CREATOR", "rmp_creators" }, { "MEMBER", "rmp_members" }, { "VIEWER", "rmp_viewers" }
        };

        private JObject TeamOf(string teamId) => Find("teams", "team_id", teamId);

        /// <summary>
        /// The user's teams. A user of the users file is put in the team its "team" names (or a
        /// team of their own) with its "role" (OWNER by default) the first time they are asked for.
        /// </summary>
        private List<JObject> TeamsOf(string userId)
        {
            var teams = Col("teams").Where(t => t["users"].Any(u => (string)u == userId)).ToList();
            if (teams.Count > 0) return teams;
            var user = SignIn.FindUser(userId);
            if (user == null) return teams;
            var name = (string)user["team"] ?? $"{(string)user["given_name"] ?? (string)user["email"]}'s team";
            var team = Col("teams").FirstOrDefault(t => (string)t["name"] == name);
            if (team == null)
            {
                team = new JObject
                {
                    ["team_id"] = Guid.NewGuid().ToString(), ["name"] = name, ["type"] = "TEAM", ["description"] = "",
                    ["created_at"] = DateTime.UtcNow, ["deleted"] = false, ["created_by"] = userId, ["users"] = new JArray(),
                    ["license_tiers"] = new JArray(BasicPlan)
                };
                foreach (var list in s_roleLists.Values) team[list] = new JArray();
                Col("teams").Add(team);
            }
            ((JArray)team["users"]).Add(userId);
            ((JArray)team[s_roleLists.TryGetValue((string)user["role"] ?? "OWNER", out var roleList) ? roleList : "rmp_owners"]).Add(userId);
            return new List<JObject> { team };
        }

        private string RoleIn(JObject team, string userId) =>
            s_roleLists.FirstOrDefault(r => team[r.Value]?.Any(u => (string)u == userId) == true).Key ?? "VIEWER";

        /// <summary>
        /// Every team is on the basic plan: no paid entitlement, no expiry, one creator seat.
        /// </summary>
        private JObject LicenseOf(JObject team, string userId) => new JObject
        {
            ["team_id"] = team["team_id"], ["role"] = RoleIn(team, userId), ["plan"] = BasicPlan, ["expires_at"] = null, ["tier"] = BasicPlan,
            ["number_of_users"] = team["users"].Count(), ["invitation_tokens"] = new JArray(),
            ["number_of_active_devices"] = Where("user_devices", new JObject { ["team_id"] = team["team_id"] }, "team_id").Sum(d => d["devices"].Count()),
            ["entitlements"] = new JObject
            {
                ["plan"] = BasicPlan, ["access_livestreaming"] = false, ["offline_days"] = 0, ["access_face_capture"] = false,
                ["access_export_advanced_file_formats"] = false, ["access_export_skeleton_preset_overrides"] = false, ["access_export_advanced_options"] = false,
                ["export_options_presets_limit"] = 0, ["actor_presets_limit"] = 1, ["face_filters_presets_limit"] = 0,
                ["access_command_api_advanced_commands"] = false, ["access_retargeting"] = false, ["access_import_character"] = false,
                ["access_recording_trigger_messages"] = false, ["creator_seats_limit"] = 1, ["skip_asset_sync"] = false
            }
        };

        private JObject RequireTeam(Call c)
        {
            var team = TeamOf((string)c.Args["team_id"]);
            if (team == null || !TeamsOf(c.UserId).Contains(team)) throw new GraphQLException($"300.001 team {c.Args["team_id"]} not found");
            return team;
        }

        private JObject DevicesOf(string teamId, string userId)
        {
            var record = Col("user_devices").FirstOrDefault(d => (string)d["team_id"] == teamId && (string)d["user_id"] == userId);
            if (record == null)
                Col("user_devices").Add(record = new JObject { ["team_id"] = teamId, ["user_id"] = userId, ["device_limit"] = BasicPlanDeviceLimit, ["status"] = "ACTIVE", ["devices"] = new JArray() });
            return record;
        }

        private void RegisterRmpOperations()
        {
            _operations["ListMyTeamsWithLicenses"] = c => new JArray(TeamsOf(c.UserId).Select(t =>
            {
                var team = (JObject)t.DeepClone();
                team["license"] = LicenseOf(t, c.UserId);
                return team;
            }));
            _operations["GetTeamLicense"] = c => LicenseOf(RequireTeam(c), c.UserId);
            _operations["GetTeamDetails"] = c => new JObject
            {
                ["users"] = new JArray(RequireTeam(c)["users"].Select(u => SignIn.FindUser((string)u)).Where(u => u != null).Select(u => new JObject
                {
                    ["id"] = u["username"], ["user_id"] = u["username"], ["email"] = u["email"], ["given_name"] = u["given_name"], ["family_name"] = u["family_name"],
                    ["role"] = RoleIn(TeamOf((string)c.Args["team_id"]), (string)u["username"]), ["role_id"] = RoleIn(TeamOf((string)c.Args["team_id"]), (string)u["username"]), ["status"] = "ACTIVE"
                }))
            };
            _operations["ListUserDevices"] = c => new JArray(RequireTeam(c)["users"].Select(u => DevicesOf((string)c.Args["team_id"], (string)u)));
            _operations["GetUsedTrials"] = c => new JArray();
            _operations["GetUsedTeamTrials"] = c => new JArray();
            // The device seat limit holds: a device beyond the plan's limit is refused.
            _operations["InvokeDeviceAccess"] = c =>
            {
                RequireTeam(c);
                var record = DevicesOf((string)c.Args["team_id"], c.UserId);
                var devices = (JArray)record["devices"];
                var deviceId = (string)c.Args["request_owner_device_id"];
                if (!devices.Any(d => (string)d["device_id"] == deviceId))
                {
                    if (devices.Count >= (int)record["device_limit"])
                        throw new GraphQLException("300.009 device limit reached for this team");
                    devices.Add(new JObject
                    {
                        ["device_id"] = deviceId, ["device_name"] = c.Args["request_owner_device_name"], ["time_invoked"] = DateTime.UtcNow,
                        ["access_status"] = "GRANTED", ["is_online"] = true, ["platform"] = null, ["last_seen_at"] = DateTime.UtcNow
                    });
                }
                Publish("OnChangedDeviceAccess", record);
                return record;
            };
            _operations["RevokeDeviceAccess"] = c =>
            {
                RequireTeam(c);
                var deviceId = (string)c.Args["revoked_device_id"];
                var record = Where("user_devices", new JObject { ["team_id"] = c.Args["team_id"] }, "team_id").FirstOrDefault(r => r["devices"].Any(d => (string)d["device_id"] == deviceId))
                             ?? throw new GraphQLException("300.015 device access not found");
                ((JArray)record["devices"]).Where(d => (string)d["device_id"] == deviceId).ToList().ForEach(d => d.Remove());
                Publish("OnChangedDeviceAccess", record);
                return record;
            };
            _operations["RevokeDeviceRequest"] = c =>
            {
                RequireTeam(c);
                var deviceId = (string)c.Args["revoked_device_id"];
                var owner = Where("user_devices", new JObject { ["team_id"] = c.Args["team_id"] }, "team_id").FirstOrDefault(r => r["devices"].Any(d => (string)d["device_id"] == deviceId))
                            ?? throw new GraphQLException("300.016 device not found for team");
                var device = owner["devices"].First(d => (string)d["device_id"] == deviceId);
                var request = new JObject
                {
                    ["user_id"] = owner["user_id"], ["team_id"] = c.Args["team_id"], ["request_owner_device_id"] = deviceId, ["request_owner_device_name"] = device["device_name"],
                    ["revoked_user_id"] = owner["user_id"], ["revoked_device_id"] = deviceId
                };
                Publish("OnRevokeDeviceRequest", request);
                return request;
            };
            // No trial is granted.
            _operations["StartS2TrialSubscriptions"] = c =>
            {
                RequireTeam(c);
                return new JObject { ["result"] = false, ["error_message"] = "No trial is available for this team.", ["subscriptions"] = new JArray() };
            };

            _operations["ListIncidents"] = c => new JArray(Col("incidents"));
            _operations["ListMaintenances"] = c => new JArray(Col("maintenances"));
            _operations["CreateRequestToken"] = c =>
            {
                var token = new JObject { ["request_id"] = Guid.NewGuid().ToString(), ["client_id"] = c.Args["client_id"], ["client_token"] = Guid.NewGuid().ToString(), ["request_status"] = "PENDING" };
                Col("request_tokens").Add(token);
                return token;
            };
            _operations["TrackEvents"] = c =>
            {
                foreach (var e in c.Input["events"] ?? new JArray()) Col("tracked_events").Add((JObject)e.DeepClone());
                return true;
            };
            _operations["TrackInMixpanel"] = c =>
            {
                Col("tracked_events").Add((JObject)c.Input.DeepClone());
                return true;
            };
        }

        /// <summary>
        /// Adds an incident and sends it to the OnIncidentEvents subscribers.
        /// </summary>
        public void AddIncident(JObject incident)
        {
            lock (_data) Col("incidents").Add(incident);
            Publish("OnIncidentEvents", incident);
        }

        private void RegisterMotionLibraryOperations()
        {
            _operations["ListOrganizations"] = c => new JArray(Col("organizations"));
            _operations["GetOrganization"] = c => Find("organizations", "id", c.Args["id"]);
            _operations["GetTeamAccountBalance"] = c => 0;
            _operations["ListTeamItemEntitlements"] = c => new JArray(Where("entitlements", c.Args, "team_id"));
            // Only free assets (price category OTHER) download without a paid entitlement, and
            // no entitlement is ever paid here.
            _operations["DownloadFreeMotionAsset"] = c =>
            {
                var asset = Find("motion_assets", "id", c.Args["asset_id"]) ?? throw new GraphQLException("300.005 asset not found");
                if ((string)asset["price_category"]?["id"] != "OTHER") throw new GraphQLException("Not Authorized to download a paid asset");
                return Url($"/files/motion/{asset["id"]}");
            };
            _operations["DownloadTeamMotionAsset"] = c =>
            {
                RequireTeam(c);
                var asset = Find("motion_assets", "id", c.Args["asset_id"]) ?? throw new GraphQLException("300.005 asset not found");
                var paid = Where("entitlements", c.Args, "team_id").Any(e => Same(e["item_id"], asset["id"]) && (string)e["status"] == "PAID");
                if (!paid && (string)asset["price_category"]?["id"] != "OTHER") throw new GraphQLException("Not Authorized to download an asset the team has not paid for");
                return Url($"/files/motion/{asset["id"]}");
            };
            _operations["GetUserTeamCart"] = c => Col("carts").FirstOrDefault(k => Same(k["team_id"], c.Args["team_id"]) && (string)k["user_id"] == c.UserId && (bool)k["active"]);
            _operations["CreateTeamCart"] = c =>
            {
                RequireTeam(c);
                var cart = new JObject
                {
                    ["cart_id"] = Guid.NewGuid().ToString(), ["user_id"] = c.UserId, ["team_id"] = c.Args["team_id"], ["order_id"] = null,
                    ["created_at"] = DateTime.UtcNow, ["updated_at"] = DateTime.UtcNow, ["active"] = true, ["item_lines"] = new JArray()
                };
                Col("carts").Add(cart);
                return cart;
            };
            _operations["AddTeamCartItem"] = c => ChangeCart(c, lines =>
            {
                var asset = Find("motion_assets", "id", c.Args["asset_id"]) ?? throw new GraphQLException("300.005 asset not found");
                if (!lines.Any(l => Same(l["id"], asset["id"]))) lines.Add(asset.DeepClone());
            });
            _operations["RemoveCartItem"] = c => ChangeCart(c, lines => lines.Where(l => Same(l["id"], c.Args["asset_id"])).ToList().ForEach(l => l.Remove()));
            _operations["EmptyCart"] = c => ChangeCart(c, lines => lines.RemoveAll());
            _operations["DeleteCart"] = c =>
            {
                var cart = ChangeCart(c, lines => { });
                Col("carts").Remove(cart);
                return cart;
            };
            // The order is placed but stays unpaid, so no entitlement is granted for its items.
            _operations["CheckoutV2"] = c =>
            {
                var cart = Find("carts", "cart_id", c.Input["cart_id"]) ?? throw new GraphQLException("300.006 cart not found");
                var order = new JObject
                {
                    ["order_id"] = Guid.NewGuid().ToString(), ["user_id"] = c.UserId, ["team_id"] = c.Input["team_id"], ["invoice_no"] = null, ["payment_id"] = null,
                    ["created_at"] = DateTime.UtcNow, ["updated_at"] = DateTime.UtcNow, ["status"] = "PENDING", ["item_lines"] = cart["item_lines"].DeepClone()
                };
                Col("orders").Add(order);
                cart["active"] = false;
                cart["order_id"] = order["order_id"];
                Publish("OnCheckoutTeamCart", order);
                return order;
            };
        }

        /// <summary>
        /// The motion-library assets as the search service lists them (one flat hit per asset, the
        /// free price category OTHER named FREE), for the search stand-in to read from GET
        /// /motion-library/catalogue.
        /// </summary>
        private JArray MotionLibraryCatalogue() => new JArray(Col("motion_assets").Select(a => new JObject
        {
            ["objectID"] = a["id"], ["title"] = a["title"], ["organization"] = a["organization"]?["name"], ["actor_gender"] = a["actor_gender"],
            ["is_looping"] = a["isLooping"], ["fps"] = a["fps"], ["price_category"] = (string)a["price_category"]?["id"] == "OTHER" ? "FREE" : a["price_category"]?["id"],
            ["price_eur"] = a["price_category"]?["price_eur"], ["price_usd"] = a["price_category"]?["price_usd"],
            ["start_frame"] = a["start_frame"], ["end_frame"] = a["end_frame"], ["categories"] = a["categories"], ["sub_categories"] = a["sub_categories"],
            ["basic_motions"] = a["basic_motions"], ["custom_tags"] = a["custom_tags"], ["updated_at"] = a["updated_at"]
        }));

        private JObject ChangeCart(Call c, Action<JArray> change)
        {
            var cart = Find("carts", "cart_id", c.Args["cart_id"]) ?? throw new GraphQLException("300.006 cart not found");
            if ((string)cart["user_id"] != c.UserId) throw new GraphQLException("Not Authorized to change this cart");
            change((JArray)cart["item_lines"]);
            cart["updated_at"] = DateTime.UtcNow;
            return cart;
        }
    }
}
