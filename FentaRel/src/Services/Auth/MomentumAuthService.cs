/*
 * Decides whether the current Windows user may use this Revit add-in by signing them in through
 * Firebase Auth REST and then asking a fixed access endpoint for an allow/deny decision for this
 * build. Sign-in comes from email/password or from a browser-approved device code, whose one-use
 * secret stays in private fields. Each path follows the same chain: obtain ID and refresh tokens,
 * look up the account, resolve access, compose a status JObject, and save a DPAPI-protected
 * refresh token to a per-user session file. Status later reuses that refresh token, and keeps an
 * allowed result in a 60-second cache guarded by a lock. Every HTTP call blocks synchronously on a
 * shared HttpClient.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Auth
{
    /// <summary>
    /// Firebase login and entitlement verification for FentaRel beta builds.
    ///
    /// Runtime flow:
    ///   1. Use the compiled public Firebase Web config.
    ///   2. Sign in with email/password, or with a browser-approved device code, through Firebase Auth REST.
    ///   3. Refresh that ID token to prove the DPAPI-saved session is fresh.
    ///   4. Ask the Momentum server for the access decision of this account and build.
    /// </summary>
    internal sealed class MomentumAuthService
    {
        /// <summary>
        /// Single shared instance; the private constructor blocks other instances, so the status
        /// cache and the pending device flow are process-wide.
        /// </summary>
        public static readonly MomentumAuthService Instance = new MomentumAuthService();

        private const string SettingsFileName = "momentum-auth.json";
        private const string SessionFileName = "momentum-auth-session.json";
        private static readonly string DefaultAccessCollection = "fentarelAccess";
        /// <summary>
        /// Redirects are not followed, so a 3xx answer counts as a non-success in Send and raises
        /// FirebaseHttpException. A call that runs past 25 seconds surfaces as
        /// TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(25) };
        /// <summary>
        /// Upper bound on how long Status may answer from _statusCache without going back to the
        /// network.
        /// </summary>
        private static readonly TimeSpan StatusCacheTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Guards _statusCache, _statusCacheUtc and _statusCacheTick together, so a reader never
        /// sees a snapshot from one verification paired with the timestamps of another.
        /// </summary>
        private readonly object _statusCacheLock = new object();
        /// <summary>
        /// Wall-clock time the cache was filled. It is checked together with the monotonic
        /// _statusCacheTick, so moving the system clock alone cannot stretch the cache lifetime.
        /// </summary>
        private DateTime _statusCacheUtc = DateTime.MinValue;
        /// <summary>Allowed result of the latest successful device activation or Firebase verification.</summary>
        private JObject _statusCache;
        /// <summary>Monotonic receipt time for the latest remote or backend decision.</summary>
        private long _statusCacheTick;
        /// <summary>
        /// Guards _pendingDeviceCode and _pendingDeviceSecret as a pair, so a poll never sends one
        /// request's code with another request's secret.
        /// </summary>
        private readonly object _deviceFlowLock = new object();
        /// <summary>Process-private one-use secret for the active browser device login.</summary>
        private string _pendingDeviceCode;
        /// <summary>
        /// Secret handed back by the device-start endpoint. It is sent only in poll bodies and is
        /// never copied into a result object.
        /// </summary>
        private string _pendingDeviceSecret;

        private MomentumAuthService()
        {
        }

        /// <summary>
        /// Ends any pending browser sign-in. After this, DevicePollBody refuses every code until
        /// StartDeviceSignIn stores a new pair.
        /// </summary>
        private void ClearDeviceFlow()
        {
            lock (_deviceFlowLock)
            {
                _pendingDeviceCode = null;
                _pendingDeviceSecret = null;
            }
        }

        /// <summary>
        /// Builds the poll request body. It throws unless a secret is pending and the code matches
        /// the stored one ordinally; callers upper-case codes first, so a code typed in lower case
        /// still matches.
        /// </summary>
        private JObject DevicePollBody(string code)
        {
            lock (_deviceFlowLock)
            {
                // The thrown message reaches the UI through CompleteDeviceSignIn's catch and
                // Friendly, which passes a plain exception's Message through unchanged.
                if (string.IsNullOrEmpty(_pendingDeviceSecret) ||
                    !string.Equals(code, _pendingDeviceCode, StringComparison.Ordinal))
                    throw new InvalidOperationException("Start sign-in again in this Revit window. This approval request belongs to another or an earlier sign-in.");

                return new JObject { ["code"] = code, ["deviceSecret"] = _pendingDeviceSecret };
            }
        }

        /// <summary>
        /// Resetting the tick to 0 makes Elapsed measure from the stopwatch origin, so even a stale
        /// reader would see a large age.
        /// </summary>
        private void InvalidateStatusCache()
        {
            lock (_statusCacheLock)
            {
                _statusCache = null;
                _statusCacheUtc = DateTime.MinValue;
                _statusCacheTick = 0;
            }
        }

        /// <summary>
        /// Converts a Stopwatch timestamp difference to seconds. With a Frequency of 10,000,000 and
        /// a difference of 250,000,000 ticks, the result is 25 seconds.
        /// </summary>
        private static TimeSpan Elapsed(long started)
        {
            return TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - started) / (double)Stopwatch.Frequency);
        }

        /// <summary>Keeps cached identity, never cached authorization, and re-enforces the build floor.</summary>
        private static JObject RevalidateCachedStatus(JObject snapshot, TimeSpan elapsed)
        {
            // Works on a deep clone, so changes made here never reach the cached snapshot that
            // later polls read.
            var result = (JObject)snapshot.DeepClone();
            bool expired = AppRuntimeService.IsBetaBuildExpired();
            result["buildExpired"] = expired;
            result["betaApproved"] = AddinAccessPolicy.IsAllowed(
                result["serverAccess"] as JObject, elapsed, expired, ResolveCurrentBuildVersion());
            // The message is replaced only when a result that was approved is now refused, for
            // example when the build expires while the cache is still fresh. A result that was
            // already refused keeps its original reason.
            if ((bool?)result["betaApproved"] != true && (bool?)snapshot["betaApproved"] == true)
                result["message"] = "FentaRel access has ended. Reconnect to Momentum to review your trial or subscription.";
            return result;
        }

        /// <summary>
        /// Returns the current access state. It answers from the cache when a verification is under
        /// 60 seconds old; otherwise it refreshes the saved token and asks the server again. Every
        /// failure path returns a status with betaApproved false.
        /// </summary>
        public JObject Status(Document doc, UIDocument uidoc, bool forceRefresh = false)
        {
            // A forced refresh drops the cache first, so a network failure afterwards cannot leave
            // an older allowed result behind.
            if (forceRefresh)
                InvalidateStatusCache();
            // Serve a fresh cached verification instead of asking the server on every poll.
            if (!forceRefresh)
            {
                lock (_statusCacheLock)
                {
                    // Both clocks must agree that the entry is fresh: the wall-clock check through
                    // BetaAccessCachePolicy and a monotonic age in the range [0, 60s). A negative
                    // age would mean the tick came from a different stopwatch origin, so the entry
                    // is refused.
                    if (_statusCache != null &&
                        BetaAccessCachePolicy.IsRecent(_statusCacheUtc, DateTime.UtcNow, StatusCacheTtl, false) &&
                        Elapsed(_statusCacheTick) >= TimeSpan.Zero &&
                        Elapsed(_statusCacheTick) < StatusCacheTtl)
                    {
                        // Even when served from the cache, betaApproved is recomputed with the
                        // current age of the server decision and the current build-expiry state.
                        return RevalidateCachedStatus(_statusCache, Elapsed(_statusCacheTick));
                    }
                }
            }

            // Settings are rebuilt on each uncached call, and BaseStatus supplies the refused
            // default that every early return below sends back.
            var settings = MomentumAuthSettings.Load();
            var baseStatus = BaseStatus(settings, doc, uidoc);
            if (!settings.IsConfigured)
            {
                baseStatus["message"] = "Momentum Firebase login is not configured on this workstation.";
                return baseStatus;
            }

            // A missing or unreadable session file, or an empty blob, ends here with signedIn
            // false. An empty blob also results when Protect failed during an earlier save.
            var session = StoredSession.Load();
            if (session == null || session.RefreshJwtBlob == null || session.RefreshJwtBlob.Length == 0)
            {
                baseStatus["message"] = "Sign in with your Momentum account to enable beta access checks.";
                return baseStatus;
            }

            try
            {
                // An exception anywhere from here on, including a rejected refresh token, goes to
                // the catch. The session file is left in place, so the next poll tries again.
                string refresh = Unprotect(session.RefreshJwtBlob);
                var auth = Refresh(settings, refresh);
                session.Email = auth.Email ?? session.Email;
                session.Uid = auth.Uid ?? session.Uid;
                // Firebase may return a new refresh token; when it does not, the old one is
                // protected again. The rotated token is what the next Status call uses.
                session.RefreshJwtBlob = Protect(auth.RefreshJwt ?? refresh);
                session.LastRefreshUtc = DateTime.UtcNow;
                // The account lookup and the access call both use the fresh ID token from the
                // refresh, not anything read from disk.
                var account = LookupAccount(settings, auth.IdJwt);
                // Always consult the server for the allow/deny decision. A token
                // that Firebase says is expired cannot authorize this check.
                var access = ResolveAccess(settings, auth.IdJwt, auth.Uid, account);
                var result = Compose(baseStatus, auth, account, access, offlineGrace: false);
                session.LastStatus = result;
                session.LastVerifiedUtc = DateTime.UtcNow;
                session.Save();
                // Only a fully composed result is cached. The failure path below clears the cache
                // instead.
                lock (_statusCacheLock)
                {
                    _statusCache = (JObject)result.DeepClone();
                    _statusCacheUtc = DateTime.UtcNow;
                    // The tick is the moment the server query started, not the moment it returned,
                    // so the cached age includes the request's round trip.
                    _statusCacheTick = access.ServerDecision != null
                        ? access.ServerDecisionTick : Stopwatch.GetTimestamp();
                }
                return result;
            }
            catch (Exception ex)
            {
                // Clearing the cache means the next poll contacts the server instead of reusing an
                // earlier allowed result.
                InvalidateStatusCache();
                bool transient = IsTransientNetworkError(ex);
                // Offline grace is disabled: without a live server AuthResolver decision
                // this workstation is not authorized.
                baseStatus["ok"] = false;
                baseStatus["error"] = Friendly(ex);
                return baseStatus;
            }
        }

        /// <summary>
        /// Email/password sign-in. On success it writes a new session file that replaces any
        /// earlier one; on any failure it returns a refused status and leaves the existing file
        /// untouched.
        /// </summary>
        public JObject SignIn(Document doc, UIDocument uidoc, JObject payload)
        {
            InvalidateStatusCache();
            var settings = MomentumAuthSettings.Load();
            var baseStatus = BaseStatus(settings, doc, uidoc);
            if (!settings.IsConfigured)
            {
                baseStatus["ok"] = false;
                baseStatus["error"] = "Momentum Firebase login is not configured.";
                return baseStatus;
            }

            // Only the email is trimmed; the password is sent exactly as typed. A password of only
            // spaces is rejected by the whitespace check.
            string email = ((string)payload["email"] ?? "").Trim();
            string password = (string)payload["password"] ?? "";
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                baseStatus["ok"] = false;
                baseStatus["error"] = "Enter your Momentum email and password.";
                return baseStatus;
            }

            try
            {
                // A wrong password raises FirebaseHttpException, which Friendly turns into the
                // credential message.
                var auth = PasswordLogin(settings, email, password);
                var account = LookupAccount(settings, auth.IdJwt);
                var access = ResolveAccess(settings, auth.IdJwt, auth.Uid, account);
                var result = Compose(baseStatus, auth, account, access, offlineGrace: false);
                // Only the DPAPI-protected refresh token is persisted; the ID token and the
                // password are not written.
                var session = new StoredSession
                {
                    Email = auth.Email,
                    Uid = auth.Uid,
                    RefreshJwtBlob = Protect(auth.RefreshJwt),
                    LastRefreshUtc = DateTime.UtcNow,
                    LastVerifiedUtc = DateTime.UtcNow,
                    LastStatus = result
                };
                // If writing the file fails, the catch reports an error even though Firebase
                // accepted the login.
                session.Save();
                return result;
            }
            catch (Exception ex)
            {
                baseStatus["ok"] = false;
                baseStatus["error"] = Friendly(ex);
                return baseStatus;
            }
        }

        /// <summary>
        /// Clears the in-memory state before touching the disk, so even a failed delete leaves no
        /// cached approval or pending device secret in this process.
        /// </summary>
        public JObject SignOut(Document doc, UIDocument uidoc)
        {
            InvalidateStatusCache();
            ClearDeviceFlow();
            var result = BaseStatus(MomentumAuthSettings.Load(), doc, uidoc);
            // StoredSession.Delete ignores only a missing directory. Any other file error lands
            // here and is reported as an incomplete sign-out.
            try { StoredSession.Delete(); }
            catch (Exception)
            {
                result["ok"] = false;
                result["error"] = "Could not delete the saved Momentum session. Sign-out did not complete; close any process using the session file and try again.";
                return result;
            }
            result["message"] = "Logged out.";
            return result;
        }

        /// <summary>
        /// Begins a browser device login. It gets a code and a secret from the start endpoint,
        /// keeps the secret private, opens the verification page, and returns the code for the UI
        /// to show and later poll with.
        /// </summary>
        public JObject StartDeviceSignIn(Document doc, UIDocument uidoc)
        {
            InvalidateStatusCache();
            // Clearing first means a code from an earlier start can no longer be completed once
            // this call begins, even if this call then fails.
            ClearDeviceFlow();
            var settings = MomentumAuthSettings.Load();
            var result = BaseStatus(settings, doc, uidoc);
            if (!settings.IsConfigured)
            {
                result["ok"] = false;
                result["error"] = "Momentum Firebase login is not configured.";
                return result;
            }

            try
            {
                // The start request carries this build's file version, which the server can weigh
                // before issuing a code.
                var started = PostJson(settings.DeviceStartUrl, new JObject
                {
                    ["source"] = "fentarel-revit",
                    ["clientVersion"] = ResolveCurrentBuildVersion()
                });
                // Codes are trimmed and upper-cased here and in CompleteDeviceSignIn, so both
                // sides compare the same form.
                string code = ((string)started["code"] ?? "").Trim().ToUpperInvariant();
                string deviceSecret = (string)started["deviceSecret"];
                // A blank code, or a secret outside 32 to 512 characters, is treated as a failed
                // start and nothing is stored.
                if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(deviceSecret) ||
                    deviceSecret.Length < 32 || deviceSecret.Length > 512)
                    throw new InvalidOperationException("Momentum could not start a secure sign-in. Please try again.");

                // The device secret stays private; it is never returned to the web UI.
                lock (_deviceFlowLock)
                {
                    _pendingDeviceCode = code;
                    _pendingDeviceSecret = deviceSecret;
                }

                string verifyUrl = (string)started["verifyUrl"];
                if (!string.IsNullOrWhiteSpace(verifyUrl))
                {
                    // Failure to launch the browser is ignored; the returned verifyUrl still lets
                    // the UI show the link.
                    try { Process.Start(new ProcessStartInfo { FileName = verifyUrl, UseShellExecute = true }); }
                    catch { }
                }

                result["devicePending"] = true;
                result["deviceCode"] = code;
                result["verifyUrl"] = verifyUrl ?? "";
                result["deviceExpiresUtc"] = (string)started["expiresUtc"] ?? "";
                result["message"] = "A browser window opened for Momentum sign-in. Approve the code - there, then Revit will unlock.";
                return result;
            }
            catch (Exception ex)
            {
                result["ok"] = false;
                result["error"] = Friendly(ex);
                return result;
            }
        }

        /// <summary>
        /// Polls the device login once. It ends the flow on terminal statuses, keeps it pending
        /// while the browser step is open, and on approval exchanges the custom token and saves a
        /// session in the same way as SignIn.
        /// </summary>
        public JObject CompleteDeviceSignIn(Document doc, UIDocument uidoc, JObject payload)
        {
            InvalidateStatusCache();
            var settings = MomentumAuthSettings.Load();
            var result = BaseStatus(settings, doc, uidoc);
            if (!settings.IsConfigured)
            {
                result["ok"] = false;
                result["error"] = "Momentum Firebase login is not configured.";
                return result;
            }

            // The UI may send the code in any case; upper-casing matches the stored form before
            // DevicePollBody compares it.
            string code = ((string)payload["code"] ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code))
            {
                result["ok"] = false;
                result["error"] = "Missing Momentum login code.";
                return result;
            }

            try
            {
                // DevicePollBody throws for a stale or foreign code; the catch turns that into an
                // error without calling the server.
                var polled = PostJson(settings.DevicePollUrl, DevicePollBody(code));
                string status = (string)polled["status"] ?? "";
                string customToken = (string)polled["customToken"] ?? "";
                // These outcomes cannot lead to a login, so the pending secret is discarded. An
                // "approved" status that arrives without a token is handled as terminal too.
                if (string.Equals(status, "redeemed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "denied", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status, "cancelled", StringComparison.OrdinalIgnoreCase) ||
                    (string.Equals(status, "approved", StringComparison.OrdinalIgnoreCase) &&
                     string.IsNullOrWhiteSpace(customToken)))
                {
                    ClearDeviceFlow();
                    result["ok"] = false;
                    result["devicePending"] = false;
                    result["error"] = "This sign-in request is no longer available. Start sign-in again in this Revit window.";
                    return result;
                }
                // Any other status, including an empty or unknown one, counts as still waiting.
                // Only "expired" also clears the flow and sets ok false.
                if (!string.Equals(status, "approved", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(customToken))
                {
                    result["devicePending"] = true;
                    result["deviceCode"] = code;
                    result["message"] = string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase)
                        ? "Momentum login code expired. Start sign-in again."
                        : "Waiting for Momentum browser approval.";
                    if (string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase))
                    {
                        ClearDeviceFlow();
                        result["devicePending"] = false;
                        result["ok"] = false;
                    }
                    return result;
                }

                // The secret is dropped before the token exchange, so it is used at most once even
                // if the exchange or the save below throws.
                ClearDeviceFlow();
                var auth = CustomTokenLogin(settings, customToken);
                var account = LookupAccount(settings, auth.IdJwt);
                var access = ResolveAccess(settings, auth.IdJwt, auth.Uid, account);
                var composed = Compose(result, auth, account, access, offlineGrace: false);
                new StoredSession
                {
                    Email = auth.Email,
                    Uid = auth.Uid,
                    RefreshJwtBlob = Protect(auth.RefreshJwt),
                    LastRefreshUtc = DateTime.UtcNow,
                    LastVerifiedUtc = DateTime.UtcNow,
                    LastStatus = composed
                }.Save();
                return composed;
            }
            catch (Exception ex)
            {
                result["ok"] = false;
                result["error"] = Friendly(ex);
                return result;
            }
        }

        /// <summary>
        /// Builds the default refused status that every path starts from. signedIn and betaApproved
        /// stay false unless Compose overwrites them.
        /// </summary>
        private static JObject BaseStatus(MomentumAuthSettings settings, Document doc, UIDocument uidoc)
        {
            string currentRevitVersion = "";
            try
            {
                // A null uidoc throws and is caught, leaving the version blank; doc is consulted
                // only when the first VersionNumber is null.
                currentRevitVersion = uidoc.Application.Application.VersionNumber
                    ?? doc.Application.VersionNumber ?? "";
            }
            catch { }
            // enforced is true whenever the settings demand login or the runtime reports the beta
            // channel.
            return new JObject
            {
                ["ok"] = true,
                ["configured"] = settings.IsConfigured,
                ["enforced"] = settings.EnforceLogin || AppRuntimeService.IsBetaChannel,
                ["configSource"] = settings.Source ?? "",
                ["settingsPath"] = MomentumAuthSettings.UserSettingsPath,
                ["currentRevitVersion"] = currentRevitVersion,
                ["offlineGrace"] = false,
                ["signedIn"] = false,
                ["betaApproved"] = false,
                ["features"] = new JObject(),
                ["allowedVersions"] = new JArray()
            };
        }

        /// <summary>
        /// Firebase Auth REST password sign-in. Setting returnSecureToken asks for both an ID token
        /// and a refresh token.
        /// </summary>
        private static AuthResult PasswordLogin(MomentumAuthSettings settings, string email, string password)
        {
            string url = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key="
                + Uri.EscapeDataString(settings.ApiKey);
            var body = new JObject
            {
                ["email"] = email,
                ["password"] = password,
                ["returnSecureToken"] = true
            };
            return AuthResult.FromPasswordData(PostJson(url, body));
        }

        /// <summary>
        /// The secure token endpoint takes form-encoded data and answers with snake_case fields,
        /// which is why FromRefreshData reads different names from the sign-in parsers.
        /// </summary>
        private static AuthResult Refresh(MomentumAuthSettings settings, string refreshJwt)
        {
            string url = "https://securetoken.googleapis.com/v1/token?key=" + Uri.EscapeDataString(settings.ApiKey);
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshJwt
            };
            return AuthResult.FromRefreshData(PostForm(url, form));
        }

        /// <summary>
        /// Exchanges the custom token from an approved device poll for Firebase ID and refresh
        /// tokens.
        /// </summary>
        private static AuthResult CustomTokenLogin(MomentumAuthSettings settings, string customToken)
        {
            string url = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken?key="
                + Uri.EscapeDataString(settings.ApiKey);
            var body = new JObject
            {
                ["token"] = customToken,
                ["returnSecureToken"] = true
            };
            return AuthResult.FromCustomTokenData(PostJson(url, body));
        }

        /// <summary>
        /// Reads the account's email, verified flag and custom claims. When the users array is
        /// missing or empty, it returns a blank account with empty claims instead of throwing.
        /// </summary>
        private static MomentumAccount LookupAccount(MomentumAuthSettings settings, string idJwt)
        {
            string url = "https://identitytoolkit.googleapis.com/v1/accounts:lookup?key="
                + Uri.EscapeDataString(settings.ApiKey);
            var response = PostJson(url, new JObject { ["idToken"] = idJwt });
            // Only the first entry in users is used.
            var user = response["users"]?.FirstOrDefault() as JObject;
            if (user == null)
                return new MomentumAccount();

            var claims = new JObject();
            // Informational only. The server decides before the plugin unlocks.
            string custom = (string)user["customAttributes"];
            // customAttributes arrives as a JSON string; malformed text yields empty claims
            // instead of failing the login.
            if (!string.IsNullOrWhiteSpace(custom))
            {
                try { claims = JObject.Parse(custom); } catch { claims = new JObject(); }
            }
            return new MomentumAccount
            {
                Email = (string)user["email"],
                Uid = (string)user["localId"],
                EmailVerified = (bool?)user["emailVerified"] ?? false,
                Claims = claims
            };
        }

        /// <summary>
        /// Asks the access endpoint for this user's decision using the ID token as a bearer
        /// credential. It throws when the request fails or when the answer names a different uid.
        /// </summary>
        private static MomentumAccess ResolveAccess(MomentumAuthSettings settings, string idJwt, string uid, MomentumAccount account)
        {
            // The timestamp is taken before the request is sent, and it later anchors the age
            // check in AddinAccessPolicy.IsAllowed.
            long queried = Stopwatch.GetTimestamp();
            using (var req = new HttpRequestMessage(HttpMethod.Post,
                "https://access-api.example/getAddinAccess"))
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idJwt);
                req.Content = new StringContent(new JObject
                {
                    ["product"] = "fentarel",
                    ["clientVersion"] = ResolveCurrentBuildVersion()
                }.ToString(Formatting.None), Encoding.UTF8, "application/json");
                var decision = Send(req);
                var response = AddinAccessPolicy.Validate(decision);
                // The expected uid is the looked-up account's, or the token's uid when the lookup
                // returned none. A mismatch aborts the sign-in with an error.
                if (!string.Equals((string)response["uid"], First(account.Uid, uid), StringComparison.Ordinal))
                    throw new InvalidDataException("Momentum returned access for a different account. Sign in again.");
                return new MomentumAccess { ServerDecision = response, ServerDecisionTick = queried };
            }
        }

        /// <summary>
        /// Reads the Firestore REST document collection/uid and returns its typed fields map. It
        /// returns null when either the project id or the uid is blank.
        /// </summary>
        private static JObject ReadAccessFields(MomentumAuthSettings settings, string idJwt, string uid)
        {
            if (string.IsNullOrWhiteSpace(settings.ProjectId) || string.IsNullOrWhiteSpace(uid))
                return null;
            // Escaping and then restoring "/" keeps nested collection paths intact:
            // "orgs/a/access" becomes "orgs%2Fa%2Faccess" and then returns to "orgs/a/access".
            // Leading and trailing slashes are trimmed first.
            string collection = Uri.EscapeDataString(
                string.IsNullOrWhiteSpace(settings.AccessCollection)
                    ? DefaultAccessCollection
                    : settings.AccessCollection.Trim('/')).Replace("%2F", "/");
            string url = "https://firestore.googleapis.com/v1/projects/"
                + Uri.EscapeDataString(settings.ProjectId)
                + "/databases/(default)/documents/" + collection + "/" + Uri.EscapeDataString(uid);
            var response = GetJson(url, idJwt);
            return response["fields"] as JObject;
        }

        /// <summary>
        /// Same request shape as ReadAccessFields, but aimed at the users collection.
        /// </summary>
        private static JObject ReadMomentumUserFields(MomentumAuthSettings settings, string idJwt, string uid)
        {
            if (string.IsNullOrWhiteSpace(settings.ProjectId) || string.IsNullOrWhiteSpace(uid))
                return null;
            string url = "https://firestore.googleapis.com/v1/projects/"
                + Uri.EscapeDataString(settings.ProjectId)
                + "/databases/(default)/documents/users/" + Uri.EscapeDataString(uid);
            var response = GetJson(url, idJwt);
            return response["fields"] as JObject;
        }

        /// <summary>
        /// Turns a server decision into the status object the UI reads. Identity, trial, and
        /// minimum-build fields are copied from the decision, role and orgId come from the account
        /// claims, and betaApproved is recomputed locally from the decision's current age.
        /// </summary>
        private static JObject Compose(JObject baseStatus, AuthResult auth, MomentumAccount account, MomentumAccess access, bool offlineGrace)
        {
            var result = (JObject)baseStatus.DeepClone();
            var serverAccess = access.ServerDecision;
            result["signedIn"] = true;
            // uid is taken from the server's answer, which ResolveAccess has already matched
            // against the signed-in account.
            result["uid"] = (string)serverAccess?["uid"] ?? "";
            result["email"] = First(account.Email, auth.Email);
            result["emailVerified"] = account.EmailVerified;
            result["tenantId"] = (string)serverAccess?["tenantId"] ?? "";
            // Claims are informational here; the only input that can set betaApproved is the
            // server decision.
            result["role"] = (string)account.Claims?["role"] ?? "";
            result["orgId"] = (string)account.Claims?["orgId"] ?? "";
            result["serverAccess"] = serverAccess?.DeepClone();
            result["accessState"] = (string)serverAccess?["state"] ?? "denied";
            result["expiresUtc"] = AddinAccessPolicy.Expiry(serverAccess);
            result["trialStartedUtc"] = serverAccess?["trialStartedUtc"]?.DeepClone();
            result["trialEndsUtc"] = serverAccess?["trialEndsUtc"]?.DeepClone();
            result["offlineGrace"] = false;
            result["accessSource"] = "Momentum server";
            result["buildVersion"] = ResolveCurrentBuildVersion();
            result["minBuildVersion"] = (string)serverAccess?["minBuildVersion"] ?? "";
            // The decision's age is measured from ResolveAccess's start tick, so an answer that
            // took long to arrive is already older when it is judged.
            bool serverApproved = AddinAccessPolicy.IsAllowed(
                serverAccess, Elapsed(access.ServerDecisionTick),
                AppRuntimeService.IsBetaBuildExpired(), ResolveCurrentBuildVersion());
            result["betaApproved"] = serverApproved;
            result["buildExpired"] = AppRuntimeService.IsBetaBuildExpired();
            // When access is refused, the server's reason is shown if it is non-blank, otherwise a
            // generic line.
            result["message"] = serverApproved
                ? "Momentum FentaRel access approved."
                : First((string)serverAccess?["reason"], "FentaRel access is not active. Review your trial or subscription in Momentum.");
            return result;
        }

        /// <summary>
        /// This add-in's own file version, read by reflection from the
        /// installed assembly; the number Momentum compares against its minimum.
        /// </summary>
        private static string ResolveCurrentBuildVersion()
        {
            try
            {
                // File version comes first, then the assembly version, then "". Any exception,
                // such as an empty Location, also yields "".
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                return FileVersionInfo.GetVersionInfo(asm.Location).FileVersion
                    ?? asm.GetName().Version?.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// True when a running version satisfies a numeric minimum. A nonempty
        /// minimum makes every installed version below it un-servable.
        /// </summary>
        private static bool IsBuildVersionAtLeast(string running, string minimum)
        {
            if (string.IsNullOrWhiteSpace(minimum)) return true;
            if (!Version.TryParse(minimum, out var floor)) return true; // not a dotted version -> don't gate
            if (string.IsNullOrWhiteSpace(running)) return false;
            if (!Version.TryParse(running, out var have)) return false;
            return have.CompareTo(floor) >= 0;
        }

        /// <summary>
        /// An empty or missing list, or an unknown Revit version, allows everything. Otherwise the
        /// match is case-insensitive and exact, so "2024" matches "2024" but not "2024.1".
        /// </summary>
        private static bool VersionAllowed(JArray allowedVersions, string currentRevitVersion)
        {
            if (allowedVersions == null || allowedVersions.Count == 0) return true;
            if (string.IsNullOrWhiteSpace(currentRevitVersion)) return true;
            return allowedVersions.Select(v => (string)v)
                .Any(v => string.Equals(v, currentRevitVersion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Negative day counts are clamped to zero. With the compiled OfflineGraceDays of 0, the
        /// window has zero length.
        /// </summary>
        private static bool WithinGrace(MomentumAuthSettings settings, DateTime? lastVerifiedUtc)
        {
            // A server denial requires an actual current AuthResolver decision.
            // Never reset the clock and never unlock from an old cached snapshot.
            int days = Math.Max(0, settings.OfflineGraceDays);
            return BetaAccessCachePolicy.IsRecent(lastVerifiedUtc, DateTime.UtcNow, TimeSpan.FromDays(days), true);
        }

        /// <summary>
        /// Serialises the body with Newtonsoft and sends it as UTF-8 JSON. Errors come from Send.
        /// </summary>
        private static JObject PostJson(string url, JObject body)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                return Send(req);
            }
        }

        /// <summary>
        /// Sends application/x-www-form-urlencoded data, as the secure token endpoint expects.
        /// </summary>
        private static JObject PostForm(string url, IDictionary<string, string> form)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new FormUrlEncodedContent(form);
                return Send(req);
            }
        }

        /// <summary>
        /// The bearer header is added only when a token is supplied; with none, the request goes
        /// out unauthenticated.
        /// </summary>
        private static JObject GetJson(string url, string bearerJwt)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (!string.IsNullOrWhiteSpace(bearerJwt))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerJwt);
                return Send(req);
            }
        }

        /// <summary>
        /// Shared transport for every call in this class. Non-success statuses throw
        /// FirebaseHttpException carrying the body, an empty body becomes an empty JObject, and any
        /// other body must parse as a JSON object.
        /// </summary>
        private static JObject Send(HttpRequestMessage req)
        {
            // ConfigureAwait(false) keeps the continuations off the calling synchronisation
            // context, so blocking on Revit's thread does not wait on that same context.
            var response = Http.SendAsync(req).ConfigureAwait(false).GetAwaiter().GetResult();
            string text = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // The body is read before the status check so that FirebaseHttpException can pull
            // error.message out of it.
            if (!response.IsSuccessStatusCode)
                throw new FirebaseHttpException(response.StatusCode, text);
            if (string.IsNullOrWhiteSpace(text))
                return new JObject();
            return JObject.Parse(text);
        }

        /// <summary>
        /// Encrypts with DPAPI for the current Windows user plus fixed entropy. If encryption
        /// fails, it returns an empty array, and Status then treats the session as signed out.
        /// </summary>
        private static byte[] Protect(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            try { return ProtectedData.Protect(bytes, DpapiEntropy, DataProtectionScope.CurrentUser); }
            catch { return new byte[0]; }
        }

        /// <summary>
        /// Reverses Protect. An empty or null blob gives "".
        /// </summary>
        private static string Unprotect(byte[] blob)
        {
            byte[] bytes = blob ?? new byte[0];
            if (bytes.Length == 0)
                return "";
            try
            {
                byte[] opened = ProtectedData.Unprotect(bytes, DpapiEntropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(opened);
            }
            catch
            {
                // If DPAPI cannot open the blob, the raw bytes are read as UTF-8 text. The refresh
                // call then receives that text and fails if it is not a valid token.
                try { return Encoding.UTF8.GetString(bytes); }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Must stay identical between Protect and Unprotect; changing it makes blobs saved earlier
        /// fail to open with DPAPI.
        /// </summary>
        private static readonly byte[] DpapiEntropy =
            Encoding.UTF8.GetBytes("FentaRel.Momentum.Auth.v1");

        /// <summary>
        /// Maps Firebase error codes to user-facing text. Any other exception returns its own
        /// Message.
        /// </summary>
        private static string Friendly(Exception ex)
        {
            var firebase = ex as FirebaseHttpException;
            if (firebase != null)
            {
                var msg = firebase.FirebaseMessage;
                switch (msg)
                {
                    case "INVALID_LOGIN_CREDENTIALS":
                    case "INVALID_PASSWORD":
                    case "EMAIL_NOT_FOUND":
                        return "Momentum email or password was not accepted.";
                    case "USER_DISABLED":
                        return "This Momentum account is disabled.";
                    case "TOO_MANY_ATTEMPTS_TRY_LATER":
                        return "Too many login attempts. Try again later.";
                    case "PERMISSION_DENIED":
                        return "Login worked, but Firebase rules blocked the FentaRel beta access document.";
                    default:
                        // Codes not listed fall through with the numeric status, for example
                        // "Firebase 400: SOME_CODE". An empty extracted message leaves nothing
                        // after the colon.
                        return $"Firebase {(int)firebase.StatusCode}: {msg}";
                }
            }
            return ex.Message ?? "";
        }

        /// <summary>
        /// Returns a unless it is null or whitespace, otherwise b, with null b turned into "". This
        /// helper is the override rule used by every Merge* method.
        /// </summary>
        private static string First(string a, string b)
        {
            return string.IsNullOrWhiteSpace(a) ? b ?? "" : a;
        }

        /// <summary>
        /// True for connectivity / firewall / Firebase-down / DNS failures that
        /// say nothing about this person's Momentum subscription.
        /// </summary>
        private static bool IsTransientNetworkError(Exception ex)
        {
            // Example outcomes: a FirebaseHttpException with status 503 gives true, and one with
            // 401 gives false. For a FirebaseHttpException, inner exceptions are not examined.
            if (ex == null) return false;

            // Firebase "HTTP 500 - backend is down" shape.
            var firebase = ex as FirebaseHttpException;
            if (firebase != null)
            {
                // Only the 5xx range counts as server trouble; a 4xx means the request itself was
                // refused.
                var code = (int)firebase.StatusCode;
                return code >= 500 && code <= 599;
            }

            if (ex is HttpRequestException) return true;
            if (ex is TaskCanceledException) return true;   // HttpClient 25s timeout
            if (ex is WebException) return true;
            if (ex is System.Net.Sockets.SocketException) return true;
            if (ex is System.IO.IOException) return true;

            // Walks the inner-exception chain, so a wrapped socket or IO failure still counts. The
            // reference check stops the walk if an exception lists itself as its own inner
            // exception.
            if (ex.InnerException != null && !ReferenceEquals(ex.InnerException, ex))
                return IsTransientNetworkError(ex.InnerException);

            return false;
        }

        /// <summary>
        /// Token set from one Firebase sign-in or refresh. Each factory maps one response shape
        /// onto the same fields.
        /// </summary>
        private sealed class AuthResult
        {
            public string IdJwt;
            public string RefreshJwt;
            public string Uid;
            public string Email;
            public DateTime? ExpiresUtc;

            public static AuthResult FromPasswordData(JObject data)
            {
                return new AuthResult
                {
                    IdJwt = (string)data["idToken"],
                    RefreshJwt = (string)data["refreshToken"],
                    Uid = (string)data["localId"],
                    Email = (string)data["email"],
                    ExpiresUtc = Expiry((string)data["expiresIn"])
                };
            }

            public static AuthResult FromRefreshData(JObject data)
            {
                return new AuthResult
                {
                    IdJwt = (string)data["id_token"],
                    RefreshJwt = (string)data["refresh_token"],
                    Uid = (string)data["user_id"],
                    Email = (string)data["email"],
                    ExpiresUtc = Expiry((string)data["expires_in"])
                };
            }

            public static AuthResult FromCustomTokenData(JObject data)
            {
                // signInWithCustomToken follows the standard identitytoolkit sign-in envelope.
                return new AuthResult
                {
                    IdJwt = (string)data["idToken"],
                    RefreshJwt = (string)data["refreshToken"],
                    Uid = (string)data["localId"],
                    Email = (string)data["email"],
                    ExpiresUtc = Expiry((string)data["expiresIn"])
                };
            }

            /// <summary>
            /// Example: "3600" gives now plus one hour. A missing, zero, negative or unparsable
            /// value falls back to now plus one hour as well.
            /// </summary>
            private static DateTime Expiry(string seconds)
            {
                int s;
                return int.TryParse(seconds, out s) && s > 0
                    ? DateTime.UtcNow.AddSeconds(s)
                    : DateTime.UtcNow.AddHours(1);
            }
        }

        /// <summary>
        /// Account data from accounts:lookup. Claims starts as an empty object, so Compose can
        /// index it even when no custom attributes are set.
        /// </summary>
        private sealed class MomentumAccount
        {
            public string Uid;
            public string Email;
            public bool EmailVerified;
            public JObject Claims = new JObject();
        }

        /// <summary>
        /// Carries the server decision and its receipt tick. Its other fields, filled by the From*
        /// factories and Merge, feed display only.
        /// </summary>
        private sealed class MomentumAccess
        {
            /// <summary>
            /// Signed server decision returned by getAddinAccess. This is the
            /// only property that gates entry to FentaRel.
            /// </summary>
            public JObject ServerDecision;
            /// <summary>
            /// Monotonic receipt instant of ServerDecision.
            /// </summary>
            public long ServerDecisionTick;

            // Retained only for the old Firebase client-token resolvers and for
            // status display fields. They never authorize ServerDecision.
            public bool BetaApproved;
            public string Uid;
            public string Email;
            public string TenantId;
            public string Role;
            public string OrgId;
            public DateTime? ExpiresUtc;
            public JObject Features = new JObject();
            public JArray AllowedVersions = new JArray();
            public string MinBuildVersion;
            public string Source;
            public string Warning;

            /// <summary>
            /// Example: claims with tenantId "t1" and no flags give BetaApproved true, because a
            /// non-blank tenant counts. Role "admin" counts too, in any case. A missing claims
            /// object returns all defaults.
            /// </summary>
            public static MomentumAccess FromClaims(JObject claims)
            {
                var result = new MomentumAccess();
                if (claims == null)
                    return result;

                const string product = "fentarel";
                result.TenantId = (string)claims["tenantId"];
                result.Role = (string)claims["role"];
                result.OrgId = (string)claims["orgId"];
                // The product-prefixed keys are read as "fentarelBeta" and "fentarelAccess"; a
                // true value in either, or in "betaApproved", sets approval.
                result.BetaApproved = Bool(claims[product + "Beta"])
                    || Bool(claims[product + "Access"])
                    || Bool(claims["betaApproved"])
                    || !string.IsNullOrWhiteSpace(result.TenantId)
                    || string.Equals(result.Role, "admin", StringComparison.OrdinalIgnoreCase);
                result.ExpiresUtc = DateValue(claims[product + "ExpiresUtc"]) ?? DateValue(claims["expiresUtc"]);
                result.Features = claims[product + "Features"] as JObject
                    ?? claims["features"] as JObject
                    ?? new JObject();
                result.AllowedVersions = ArrayValue(claims[product + "AllowedVersions"])
                    ?? ArrayValue(claims["allowedVersions"])
                    ?? new JArray();
                // Source is set only when some identifying claim is present, so an empty claim set
                // reports no source.
                if (result.BetaApproved || !string.IsNullOrWhiteSpace(result.TenantId) ||
                    !string.IsNullOrWhiteSpace(result.Role))
                    result.Source = "Momentum custom claims";
                return result;
            }

            /// <summary>
            /// Reads a Firestore REST fields map, where each value is wrapped in a typed object
            /// such as stringValue or booleanValue.
            /// </summary>
            public static MomentumAccess FromFirestore(JObject fields)
            {
                var result = new MomentumAccess();
                if (fields == null)
                    return result;

                // Any of three signals approves: betaApproved true, active true, or a status of
                // "approved" in any case.
                result.BetaApproved = FsBool(fields, "betaApproved") || FsBool(fields, "active") ||
                    string.Equals(FsString(fields, "status"), "approved", StringComparison.OrdinalIgnoreCase);
                result.Email = FsString(fields, "email");
                result.Uid = FsString(fields, "uid");
                result.TenantId = FsString(fields, "tenantId");
                result.Role = FsString(fields, "role");
                result.OrgId = FsString(fields, "orgId");
                result.ExpiresUtc = FsDate(fields, "expiresUtc") ?? FsDate(fields, "expiresAt")
                    ?? FsDate(fields, "betaExpiresUtc");
                result.Features = FsMap(fields, "features") ?? new JObject();
                result.AllowedVersions = FsArray(fields, "allowedVersions") ?? new JArray();
                result.MinBuildVersion = FsString(fields, "minBuildVersion") ?? FsString(fields, "minVersion");
                result.Source = "Firestore access document";
                return result;
            }

            /// <summary>
            /// A workspace user document approves whenever it carries a tenantId, and it grants
            /// only the "core" feature.
            /// </summary>
            public static MomentumAccess FromMomentumUser(JObject fields)
            {
                var result = new MomentumAccess();
                if (fields == null)
                    return result;
                result.Email = FsString(fields, "email");
                result.Uid = FsString(fields, "uid");
                result.TenantId = FsString(fields, "tenantId");
                result.Role = FsString(fields, "role");
                result.OrgId = FsString(fields, "orgId");
                result.BetaApproved = !string.IsNullOrWhiteSpace(result.TenantId);
                result.Features = new JObject { ["core"] = true };
                result.Source = "Momentum workspace user";
                return result;
            }

            /// <summary>
            /// Overlays another result onto this one. Approval can only turn on, and other's
            /// non-blank strings, non-null expiry and non-empty collections replace the current
            /// values.
            /// </summary>
            public void Merge(MomentumAccess other)
            {
                if (other == null)
                    return;
                // Because of the OR, merging a refused source never withdraws an approval already
                // held.
                BetaApproved = BetaApproved || other.BetaApproved;
                Uid = First(other.Uid, Uid);
                Email = First(other.Email, Email);
                TenantId = First(other.TenantId, TenantId);
                Role = First(other.Role, Role);
                OrgId = First(other.OrgId, OrgId);
                ExpiresUtc = other.ExpiresUtc ?? ExpiresUtc;
                if (other.Features != null && other.Features.Count > 0)
                    Features = other.Features;
                if (other.AllowedVersions != null && other.AllowedVersions.Count > 0)
                    AllowedVersions = other.AllowedVersions;
                MinBuildVersion = First(other.MinBuildVersion, MinBuildVersion);
                Warning = First(other.Warning, Warning);
            }

            /// <summary>
            /// Accepts a JSON boolean, or a string that bool.TryParse accepts in any case, such as
            /// "True". Numbers such as 1 and non-value tokens give false.
            /// </summary>
            private static bool Bool(object value)
            {
                var v = value as JValue;
                if (v == null)
                    return false;
                if (v.Value is bool) return (bool)v.Value;
                bool parsed;
                return bool.TryParse((string)v, out parsed) && parsed;
            }

            /// <summary>
            /// Only string-valued tokens are parsed, using the current culture. SpecifyKind marks
            /// the result as UTC without shifting its clock value.
            /// </summary>
            private static DateTime? DateValue(object value)
            {
                string s = value as string ?? (value as JValue)?.Value as string;
                DateTime parsed;
                if (DateTime.TryParse(s, out parsed))
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                return null;
            }

            /// <summary>
            /// An actual JSON array is returned as is. A string such as "2024, 2025,," becomes
            /// ["2024","2025"], because blank parts are dropped.
            /// </summary>
            private static JArray ArrayValue(object value)
            {
                if (value == null) return null;
                var arr = value as JArray;
                if (arr != null)
                    return arr;
                string raw = value as string ?? (value as JValue)?.Value as string;
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // Accept either a JSON array or a comma-separated string.
                return new JArray(raw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            }

            /// <summary>
            /// Returns null when the field, or its stringValue, is absent, which lets callers chain
            /// alternatives with ??.
            /// </summary>
            private static string FsString(JObject fields, string name)
            {
                var f = fields?[name] as JObject;
                return f == null ? null : (string)f["stringValue"];
            }

            private static bool FsBool(JObject fields, string name)
            {
                var f = fields?[name] as JObject;
                return f != null && ((bool?)f["booleanValue"] ?? false);
            }

            /// <summary>
            /// Accepts either a timestampValue or a stringValue. fields is indexed without a null
            /// check, so callers must pass a non-null map.
            /// </summary>
            private static DateTime? FsDate(JObject fields, string name)
            {
                var f = fields[name] as JObject;
                if (f == null)
                    return null;
                DateTime parsed;
                string raw = (string)f["timestampValue"] ?? (string)f["stringValue"];
                if (DateTime.TryParse(raw, out parsed))
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                return null;
            }

            /// <summary>
            /// Unwraps mapValue.fields and converts each entry with FsSimple. A nested map or array
            /// becomes a JSON null.
            /// </summary>
            private static JObject FsMap(JObject fields, string name)
            {
                var map = ((fields?[name] as JObject)?["mapValue"] as JObject)?["fields"] as JObject;
                if (map == null)
                    return null;
                var result = new JObject();
                foreach (var p in map.Properties())
                    result[p.Name] = FsSimple(p.Value as JObject);
                return result;
            }

            /// <summary>
            /// Unwraps arrayValue.values one element at a time; a missing array gives null, so
            /// callers can fall back to an empty JArray.
            /// </summary>
            private static JArray FsArray(JObject fields, string name)
            {
                var values = ((fields?[name] as JObject)?["arrayValue"] as JObject)?["values"] as JArray;
                if (values == null)
                    return null;
                var result = new JArray();
                foreach (var v in values)
                    result.Add(FsSimple(v as JObject));
                return result;
            }

            /// <summary>
            /// Converts a single typed Firestore value to a plain JValue. Unrecognised types give
            /// null.
            /// </summary>
            private static JValue FsSimple(JObject value)
            {
                if (value == null)
                    return JValue.CreateNull();
                JToken token;
                if (value.TryGetValue("stringValue", out token))
                    return new JValue((string)token);
                if (value.TryGetValue("booleanValue", out token))
                    return new JValue(token.Value<bool>());
                // Firestore REST sends 64-bit integers as strings, and they are kept as strings
                // here.
                if (value.TryGetValue("integerValue", out token))
                    return new JValue((string)token);
                if (value.TryGetValue("doubleValue", out token))
                    return new JValue((double)token);
                if (value.TryGetValue("timestampValue", out token))
                    return new JValue((string)token);
                return JValue.CreateNull();
            }
        }

        /// <summary>
        /// Connection settings for Firebase and the device-login endpoints. IsConfigured requires
        /// both an API key and a project id.
        /// </summary>
        private sealed class MomentumAuthSettings
        {
            public string ApiKey;
            public string ProjectId;
            public string AccessCollection = DefaultAccessCollection;
            public string DeviceStartUrl = "https://access-api.example/startFentaRelDeviceLogin";
            public string DevicePollUrl = "https://access-api.example/pollFentaRelDeviceLogin";
            public bool EnforceLogin;
            public int OfflineGraceDays = 7;
            public string Source;

            /// <summary>
            /// Every public entry point checks this before making any network call.
            /// </summary>
            public bool IsConfigured
            {
                get { return !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ProjectId); }
            }

            public static string UserSettingsPath
            {
                get { return App.UserConfigPath(SettingsFileName); }
            }

            /// <summary>
            /// Returns compiled values each time; nothing is read from disk or the environment
            /// here.
            /// </summary>
            public static MomentumAuthSettings Load()
            {
                // Embedded public Firebase Web config for Beta. Firebase
                // authorization lives in AddinAccess/{uid} + AuthResolver.
                // No settings file, environment, or Beacon .env fallback.
                return new MomentumAuthSettings
                {
                    ApiKey = "YOUR_FIREBASE_API_KEY",
                    ProjectId = "your-firebase-project-id",
                    EnforceLogin = true,
                    OfflineGraceDays = 0,
                    Source = "Compiled public Beta"
                };
            }

            /// <summary>
            /// Overlays a JSON settings object. Non-blank strings replace the current values,
            /// present booleans and integers replace theirs, and Source is kept if already set.
            /// </summary>
            private static void MergeJson(MomentumAuthSettings settings, JObject data, string source)
            {
                if (data == null)
                    return;
                settings.ApiKey = First((string)data["apiKey"], settings.ApiKey);
                settings.ProjectId = First((string)data["projectId"], settings.ProjectId);
                settings.AccessCollection = First((string)data["accessCollection"], settings.AccessCollection);
                settings.DeviceStartUrl = First((string)data["deviceStartUrl"], settings.DeviceStartUrl);
                settings.DevicePollUrl = First((string)data["devicePollUrl"], settings.DevicePollUrl);
                // The nullable casts leave a setting alone when its key is absent; a value of the
                // wrong type makes the cast throw.
                settings.EnforceLogin = (bool?)data["enforceLogin"] ?? settings.EnforceLogin;
                settings.OfflineGraceDays = (int?)data["offlineGraceDays"] ?? settings.OfflineGraceDays;
                settings.Source = First(settings.Source, source);
            }

            /// <summary>
            /// Overlays environment-style variables. Within each ?? chain, the first key present
            /// wins, in the order listed.
            /// </summary>
            private static void MergeEnv(MomentumAuthSettings settings, System.Collections.IDictionary env, string source)
            {
                // Env returns "" for a key that is present but empty, and that stops the chain;
                // First then keeps the existing setting, so an empty variable changes nothing.
                string apiKey = Env(env, "FENTAREL_FIREBASE_API_KEY") ?? Env(env, "MOMENTUM_FIREBASE_API_KEY")
                    ?? Env(env, "VITE_FIREBASE_API_KEY");
                string projectId = Env(env, "FENTAREL_FIREBASE_PROJECT_ID") ?? Env(env, "MOMENTUM_FIREBASE_PROJECT_ID")
                    ?? Env(env, "VITE_FIREBASE_PROJECT_ID");
                string collection = Env(env, "FENTAREL_ACCESS_COLLECTION") ?? Env(env, "MOMENTUM_FENTAREL_ACCESS_COLLECTION");
                string enforce = Env(env, "FENTAREL_LOGIN_ENFORCED");

                settings.ApiKey = First(apiKey, settings.ApiKey);
                settings.ProjectId = First(projectId, settings.ProjectId);
                settings.AccessCollection = First(collection, settings.AccessCollection);
                bool parsed;
                if (bool.TryParse(enforce, out parsed))
                    settings.EnforceLogin = parsed;
                // Source is recorded only when this overlay supplied a key or project id and no
                // earlier source was set.
                if (!string.IsNullOrWhiteSpace(apiKey) || !string.IsNullOrWhiteSpace(projectId))
                    settings.Source = First(settings.Source, source);
            }

            /// <summary>
            /// Parses a KEY=VALUE file into a case-insensitive dictionary and applies it with
            /// MergeEnv. Any read or parse error leaves the settings unchanged.
            /// </summary>
            private static void MergeEnvFile(MomentumAuthSettings settings, string path)
            {
                try
                {
                    var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        // Blank lines and lines starting with # are skipped. A line with no "=",
                        // or with "=" as its first character, is skipped as well.
                        if (line.Length == 0 || line.StartsWith("#"))
                            continue;
                        int eq = line.IndexOf('=');
                        if (eq <= 0)
                            continue;
                        string key = line.Substring(0, eq).Trim();
                        // Surrounding double quotes are stripped, so API_KEY = "abc" yields abc. A
                        // key repeated later in the file overwrites the earlier value.
                        string value = line.Substring(eq + 1).Trim().Trim('"');
                        env[key] = value;
                    }
                    MergeEnv(settings, env, path);
                }
                catch { }
            }

            /// <summary>
            /// Returns the first env file found: first an existing path named by
            /// FENTAREL_BEACON_ENV_PATH, then the fixed candidates in the order listed, then parent
            /// folders of the assembly directory. It returns null when none exists.
            /// </summary>
            private static string FindBeaconEnv()
            {
                string explicitPath = Environment.GetEnvironmentVariable("FENTAREL_BEACON_ENV_PATH");
                if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath))
                    return explicitPath;

                var candidates = new List<string>();
                candidates.Add(Path.Combine(App.UserDataDir, "momentum.env"));
                candidates.Add(Path.Combine(App.AssemblyDir, "momentum.env"));
                candidates.Add(Path.Combine(App.AssemblyDir, "Beacon", ".env"));
                candidates.Add(@"O:\Revit Development\FentaRel\Beacon\.env");
                try
                {
                    var dir = new DirectoryInfo(App.AssemblyDir);
                    // Checks up to seven directories, starting with the assembly directory itself
                    // and walking upward while a parent exists.
                    for (int i = 0; i < 7 && dir != null; i++, dir = dir.Parent)
                        candidates.Add(Path.Combine(dir.FullName, "Beacon", ".env"));
                }
                catch { }
                // Candidates are tested in insertion order, so files nearer the user and the
                // assembly win over ones found by walking up.
                return candidates.FirstOrDefault(File.Exists);
            }

            /// <summary>
            /// Returns null for a blank path, a missing file, or text that is unreadable or not a
            /// JSON object.
            /// </summary>
            private static JObject ReadJson(string path)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        return null;
                    return JObject.Parse(File.ReadAllText(path));
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns null when the key is absent, "" when it is present with a null value, and
            /// null if the lookup throws.
            /// </summary>
            private static string Env(System.Collections.IDictionary env, string name)
            {
                try
                {
                    return env.Contains(name) ? env[name]?.ToString() ?? "" : null;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Per-user session file, serialised as JSON. The refresh token is stored only as its DPAPI
        /// blob.
        /// </summary>
        private sealed class StoredSession
        {
            public string Email { get; set; }
            public string Uid { get; set; }
            public byte[] RefreshJwtBlob { get; set; }
            public DateTime LastRefreshUtc { get; set; }
            public DateTime LastVerifiedUtc { get; set; }
            public JObject LastStatus { get; set; }

            private static string DiskPath
            {
                get { return App.UserConfigPath(SessionFileName); }
            }

            public void Save()
            {
                LastStatus = null; // Never reuse an old unlock after SignIn/sign-out/build-version changes.
                // LastStatus is cleared just before writing, so the file never carries a status
                // snapshot. The config directory is created if it is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(DiskPath));
                File.WriteAllText(DiskPath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }

            /// <summary>
            /// A missing, unreadable or malformed file all return null, and Status treats that as
            /// signed out.
            /// </summary>
            public static StoredSession Load()
            {
                try
                {
                    if (!File.Exists(DiskPath))
                        return null;
                    return JsonConvert.DeserializeObject<StoredSession>(File.ReadAllText(DiskPath));
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Deleting a file that does not exist does not throw, and a missing directory is
            /// ignored. Other IO or permission errors reach the caller.
            /// </summary>
            public static void Delete()
            {
                try { File.Delete(DiskPath); }
                catch (DirectoryNotFoundException) { }
            }
        }

        /// <summary>
        /// Firebase REST error with its real HTTP status and structured message,
        /// so transient network trouble can be told apart from a real denial via
        /// <see cref="StatusCode"/> instead of string-matching message text.
        /// </summary>
        private sealed class FirebaseHttpException : Exception
        {
            public HttpStatusCode StatusCode { get; }
            public string FirebaseMessage { get; }

            public FirebaseHttpException(HttpStatusCode statusCode, string body)
                : base($"Firebase HTTP {(int)statusCode}")
            {
                StatusCode = statusCode;
                FirebaseMessage = ExtractMessage(body);
            }

            /// <summary>
            /// Returns error.message from a Firebase error body. A missing shape, a non-JSON body
            /// or a null body all give "".
            /// </summary>
            private static string ExtractMessage(string body)
            {
                try
                {
                    return (string)JObject.Parse(body ?? "")["error"]["message"] ?? "";
                }
                catch { return ""; }
            }
        }
    }
}
