/*
 * Connects to the TwitchChatAPI mod purely through reflection, so the plugin compiles and runs
 * whether or not that mod is present. Initialize finds the mod's assembly, resolves eight types by
 * full name, and registers compiled delegates on four static API events; each delegate forwards
 * the event object to a private handler. Those handlers read values off the event by property name
 * and pass user name, amounts and tags to RepoTwitchEventHandler inside an RtiTwitchActivityScope.
 * The Simulate methods build instances of the mod's own event types and call the same handlers
 * directly, so test events follow the live path. Initialize must run first, because IsConnected
 * and the Simulate methods check the state it sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Optional bridge to the TwitchChatAPI mod.
    /// RTI works without this mod. If TwitchChatAPI is installed, Twitch chat, bits, subs, raids, and first-time chatter can trigger RTI events.
    /// The installed mod's connection state can also be queried as a fallback.
    /// </summary>
    public static class OptionalTwitchChatApiBridge
    {
        /// <summary>
        /// Set at the start of Initialize before any lookup, so a run that finds nothing is never
        /// retried.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// True only when all four event subscriptions succeeded; CanCreateEvents and IsConnected
        /// both require it.
        /// </summary>
        private static bool available;
        private static Assembly twitchAssembly;

        /// <summary>
        /// Null here means the mod or its API type is absent; Shutdown and the static property
        /// reader return early on it.
        /// </summary>
        private static Type apiType;
        private static Type twitchUserType;
        private static Type twitchMessageType;
        private static Type cheerEventType;
        private static Type subEventType;
        private static Type raidEventType;
        private static Type subTypeEnumType;
        private static Type subTierEnumType;

        /// <summary>
        /// The exact compiled instances are kept because removing an event handler needs the same
        /// delegate that was added, and compiling a new one would not match.
        /// </summary>
        private static Delegate messageDelegate;
        private static Delegate cheerDelegate;
        private static Delegate subDelegate;
        private static Delegate raidDelegate;

        public static bool IsAvailable => available;

        /// <summary>
        /// Checks the optional TwitchChatAPI mod's channel and connection state without subscribing to events.
        /// </summary>
        public static bool IsConnected(out string channel, out string connectionState, out string report)
        {
            // Defaults are assigned first so every early return leaves the out parameters set.
            channel = "";
            connectionState = "Unavailable";
            report = "";

            // The checks run in order, so the report names the first stage that failed: not
            // initialized, types missing, then subscriptions incomplete.
            if (!initialized)
            {
                report = "The TwitchChatAPI bridge has not initialized.";
                return false;
            }

            if (apiType == null)
            {
                report = "TwitchChatAPI is not installed or its API type could not be resolved.";
                return false;
            }

            if (!available)
            {
                report = "The TwitchChatAPI bridge could not subscribe to all required Twitch events.";
                return false;
            }

            // Both values are read as static members of the API type and turned into trimmed text;
            // a missing member gives "" for the channel and "Unknown" for the state.
            string configuredChannel = GetStaticApiPropertyValue("Channel")?.ToString()?.Trim() ?? "";
            string configuredState = GetStaticApiPropertyValue("ConnectionState")?.ToString()?.Trim() ?? "Unknown";
            channel = configuredChannel;
            connectionState = configuredState;

            if (string.IsNullOrWhiteSpace(configuredChannel))
            {
                report = "TwitchChatAPI has no configured channel.";
                return false;
            }

            // The state is compared by its text, case-insensitively, so an enum value or string
            // "connected" both count as connected.
            if (!string.Equals(configuredState, "Connected", StringComparison.OrdinalIgnoreCase))
            {
                report = $"TwitchChatAPI is not connected. Channel: {configuredChannel}; state: {configuredState}.";
                return false;
            }

            report = $"TwitchChatAPI is connected to {configuredChannel}.";
            return true;
        }

        /// <summary>
        /// Looks for a static property first, then a static field of the same name, public or not;
        /// any reflection exception becomes null.
        /// </summary>
        private static object GetStaticApiPropertyValue(string propertyName)
        {
            if (apiType == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                PropertyInfo property = apiType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (property != null && property.CanRead)
                {
                    return property.GetValue(null);
                }

                FieldInfo field = apiType.GetField(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                return field?.GetValue(null);
            }
            catch
            {
                return null;
            }
        }

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // The flag is set before the assembly search, so a second call returns at once even if
            // the first found no mod.
            initialized = true;
            twitchAssembly = FindTwitchAssembly();

            if (twitchAssembly == null)
            {
                Plugin.Log.LogInfo("TwitchChatAPI was not found. Twitch integration will remain disabled, but web requests still work.");
                return;
            }

            // Types are looked up by exact full name, and any that cannot be found come back as
            // null.
            apiType = twitchAssembly.GetType("TwitchChatAPI.API");
            twitchUserType = twitchAssembly.GetType("TwitchChatAPI.Objects.TwitchUser");
            twitchMessageType = twitchAssembly.GetType("TwitchChatAPI.Objects.TwitchMessage");
            cheerEventType = twitchAssembly.GetType("TwitchChatAPI.Objects.TwitchCheerEvent");
            subEventType = twitchAssembly.GetType("TwitchChatAPI.Objects.TwitchSubEvent");
            raidEventType = twitchAssembly.GetType("TwitchChatAPI.Objects.TwitchRaidEvent");
            subTypeEnumType = twitchAssembly.GetType("TwitchChatAPI.Enums.SubType");
            subTierEnumType = twitchAssembly.GetType("TwitchChatAPI.Enums.SubTier");

            // If any one type is missing, nothing is subscribed, available stays false and no quit
            // handler is registered.
            if (apiType == null ||
                twitchUserType == null ||
                twitchMessageType == null ||
                cheerEventType == null ||
                subEventType == null ||
                raidEventType == null ||
                subTypeEnumType == null ||
                subTierEnumType == null)
            {
                Plugin.Log.LogWarning("TwitchChatAPI was found, but one or more required types were missing.");
                return;
            }

            // All four subscriptions are attempted in separate statements, so a failure on one
            // does not stop the rest; those that succeed stay attached even when available ends up
            // false.
            bool messageSubscribed = SubscribeToEvent("OnMessage", twitchMessageType, nameof(HandleMessageObject), out messageDelegate);
            bool cheerSubscribed = SubscribeToEvent("OnCheer", cheerEventType, nameof(HandleCheerObject), out cheerDelegate);
            bool subSubscribed = SubscribeToEvent("OnSub", subEventType, nameof(HandleSubObject), out subDelegate);
            bool raidSubscribed = SubscribeToEvent("OnRaid", raidEventType, nameof(HandleRaidObject), out raidDelegate);

            available = messageSubscribed && cheerSubscribed && subSubscribed && raidSubscribed;

            if (available)
            {
                Plugin.Log.LogInfo("TwitchChatAPI bridge initialized successfully.");
            }
            else
            {
                Plugin.Log.LogWarning("TwitchChatAPI bridge was found, but not all Twitch events could be subscribed.");
            }

            // Shutdown is hooked only after the types resolved, so it runs on quit only when there
            // may be handlers to remove.
            Application.quitting += Shutdown;
        }

        public static void Shutdown()
        {
            if (apiType == null)
            {
                return;
            }

            // A null delegate, from a subscription that never succeeded, is skipped inside
            // UnsubscribeFromEvent.
            UnsubscribeFromEvent("OnMessage", messageDelegate);
            UnsubscribeFromEvent("OnCheer", cheerDelegate);
            UnsubscribeFromEvent("OnSub", subDelegate);
            UnsubscribeFromEvent("OnRaid", raidDelegate);

            // Clearing the stored delegates makes a second Shutdown call do nothing.
            messageDelegate = null;
            cheerDelegate = null;
            subDelegate = null;
            raidDelegate = null;
        }


        public static bool SimulateCheer(int bits, string user)
        {
            if (!CanCreateEvents())
            {
                return false;
            }

            // The event is an instance of the mod's own type, so the handler reads it exactly as
            // it would a live event.
            object cheerEvent = Activator.CreateInstance(cheerEventType);
            SetBaseEventProperties(cheerEvent, user);
            // Amounts are clamped to at least one; 0 or -5 bits both become 1.
            SetProperty(cheerEvent, "CheerAmount", Math.Max(1, bits));

            // The handler is called directly rather than raising the mod's event, so only this
            // bridge's handlers see the simulated cheer.
            HandleCheerObject(cheerEvent);
            return true;
        }

        public static bool SimulateSub(string tier, string user)
        {
            if (!CanCreateEvents())
            {
                return false;
            }

            object subEvent = Activator.CreateInstance(subEventType);
            SetBaseEventProperties(subEvent, user);
            // Enum.Parse throws if the mod's enum has no member with this name, and the exception
            // reaches the caller.
            SetProperty(subEvent, "Type", ParseEnumValue(subTypeEnumType, "Sub"));
            SetProperty(subEvent, "Tier", ParseSubTier(tier));
            // A plain sub is sent as one gift with one cumulative month.
            SetProperty(subEvent, "GiftCount", 1);
            SetProperty(subEvent, "CumulativeMonths", 1);

            HandleSubObject(subEvent);
            return true;
        }

        public static bool SimulateGiftSub(int giftCount, string tier, string user)
        {
            if (!CanCreateEvents())
            {
                return false;
            }

            object subEvent = Activator.CreateInstance(subEventType);
            SetBaseEventProperties(subEvent, user);
            // SubMysteryGift marks this as a gifted sub; the count is clamped so 0 gifts becomes
            // 1.
            SetProperty(subEvent, "Type", ParseEnumValue(subTypeEnumType, "SubMysteryGift"));
            SetProperty(subEvent, "Tier", ParseSubTier(tier));
            SetProperty(subEvent, "GiftCount", Math.Max(1, giftCount));
            SetProperty(subEvent, "CumulativeMonths", 1);

            HandleSubObject(subEvent);
            return true;
        }

        public static bool SimulateRaid(int viewers, string user)
        {
            if (!CanCreateEvents())
            {
                return false;
            }

            object raidEvent = Activator.CreateInstance(raidEventType);
            SetBaseEventProperties(raidEvent, user);
            SetProperty(raidEvent, "ViewerCount", Math.Max(1, viewers));

            HandleRaidObject(raidEvent);
            return true;
        }

        public static bool SimulateFirstTimeChatter(string user)
        {
            // Skips availability checks and event objects entirely, passing the first-msg tag
            // straight to the event handler, so it works even without the mod and always returns
            // true.
            RepoTwitchEventHandler.HandleMessage(user, "Test first-time chatter message", new Dictionary<string, string>
            {
                ["first-msg"] = "1"
            });

            return true;
        }

        private static void HandleMessageObject(object messageObject)
        {
            // Tags are read once for the scope and again for the handler; the using block disposes
            // the scope after the handler returns or throws.
            using (RtiTwitchActivityScope.FromChat(GetStringDictionaryProperty(messageObject, "Tags"), GetStringProperty(messageObject, "Channel")))
            {
                string user = GetEventUserDisplayName(messageObject);
                string message = GetStringProperty(messageObject, "Message", "");
                var tags = GetStringDictionaryProperty(messageObject, "Tags");

                RepoTwitchEventHandler.HandleMessage(user, message, tags);
            }
        }

        private static void HandleCheerObject(object cheerEvent)
        {
            using (RtiTwitchActivityScope.FromChat(GetStringDictionaryProperty(cheerEvent, "Tags"), GetStringProperty(cheerEvent, "Channel")))
            {
                string user = GetEventUserDisplayName(cheerEvent);
                int bits = GetIntProperty(cheerEvent, "CheerAmount", 0);

                RepoTwitchEventHandler.HandleCheer(user, bits);
            }
        }

        private static void HandleSubObject(object subEvent)
        {
            using (RtiTwitchActivityScope.FromChat(GetStringDictionaryProperty(subEvent, "Tags"), GetStringProperty(subEvent, "Channel")))
            {
                string user = GetEventUserDisplayName(subEvent);
                // A missing or non-int GiftCount falls back to 1, unlike cheers and raids, which
                // fall back to 0.
                int giftCount = GetIntProperty(subEvent, "GiftCount", 1);
                // Type and Tier are passed as their enum names, for example "SubMysteryGift" and
                // "Three".
                string type = GetPropertyValue(subEvent, "Type")?.ToString() ?? "";
                string tier = GetPropertyValue(subEvent, "Tier")?.ToString() ?? "";

                RepoTwitchEventHandler.HandleSub(user, giftCount, type, tier);
            }
        }

        private static void HandleRaidObject(object raidEvent)
        {
            using (RtiTwitchActivityScope.FromChat(GetStringDictionaryProperty(raidEvent, "Tags"), GetStringProperty(raidEvent, "Channel")))
            {
                string user = GetEventUserDisplayName(raidEvent);
                int viewers = GetIntProperty(raidEvent, "ViewerCount", 0);

                RepoTwitchEventHandler.HandleRaid(user, viewers);
            }
        }

        private static Assembly FindTwitchAssembly()
        {
            // Already-loaded assemblies are checked first by exact, case-sensitive simple name;
            // only if none match is a load by name attempted, and a failed load gives null.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == "TwitchChatAPI")
                {
                    return assembly;
                }
            }

            try
            {
                return Assembly.Load("TwitchChatAPI");
            }
            catch
            {
                return null;
            }
        }

        private static bool SubscribeToEvent(
            string eventName,
            Type eventArgumentType,
            string handlerMethodName,
            out Delegate createdDelegate)
        {
            createdDelegate = null;

            if (apiType == null)
            {
                return false;
            }

            // Only a public static event is accepted, because delegates are added with a null
            // target.
            EventInfo eventInfo = apiType.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static);
            if (eventInfo == null)
            {
                return false;
            }

            // Handlers are looked up as private static methods of this class, so they must keep
            // those modifiers and the names passed in by Initialize.
            MethodInfo handlerInfo = typeof(OptionalTwitchChatApiBridge).GetMethod(handlerMethodName, BindingFlags.Static | BindingFlags.NonPublic);
            if (handlerInfo == null)
            {
                return false;
            }

            // The delegate type is Action of the mod's event type, so it can only bind to an event
            // whose handler type matches that Action.
            Type actionType = typeof(Action<>).MakeGenericType(eventArgumentType);

            // Build a strongly typed Action<T> that passes the event object on to the object-typed handler.
            ParameterExpression parameter = Expression.Parameter(eventArgumentType, "eventObject");
            // Converting the typed parameter to object lets one object-parameter handler serve
            // each event type; a value type would be boxed here.
            UnaryExpression conversion = Expression.Convert(parameter, typeof(object));
            MethodCallExpression call = Expression.Call(handlerInfo, conversion);

            // Compiling produces a delegate equivalent to eventObject =>
            // Handler((object)eventObject).
            createdDelegate = Expression.Lambda(actionType, call, parameter).Compile();
            eventInfo.AddEventHandler(null, createdDelegate);

            return true;
        }

        private static void UnsubscribeFromEvent(string eventName, Delegate handler)
        {
            if (apiType == null || handler == null)
            {
                return;
            }

            EventInfo eventInfo = apiType.GetEvent(eventName, BindingFlags.Public | BindingFlags.Static);
            if (eventInfo == null)
            {
                return;
            }

            try
            {
                // Exceptions are swallowed so one failed removal does not stop the remaining ones
                // during shutdown.
                eventInfo.RemoveEventHandler(null, handler);
            }
            catch
            {
                // Ignore unsubscribe issues during shutdown.
            }
        }

        private static bool CanCreateEvents()
        {
            // Logs a warning on this path so a simulate request that does nothing still leaves a
            // trace.
            if (!available)
            {
                Plugin.Log.LogWarning("Cannot simulate Twitch event because TwitchChatAPI is not available.");
                return false;
            }

            return cheerEventType != null &&
                subEventType != null &&
                raidEventType != null &&
                twitchUserType != null &&
                twitchMessageType != null &&
                subTypeEnumType != null &&
                subTierEnumType != null;
        }

        private static void SetBaseEventProperties(object eventObject, string user)
        {
            // Simulated events carry the fixed channel "DeveloperTest", an empty message and an
            // empty tag map, so the activity scope is built from empty tags.
            SetProperty(eventObject, "Channel", "DeveloperTest");
            SetProperty(eventObject, "User", CreateTwitchUser(user));
            SetProperty(eventObject, "Message", "");
            SetProperty(eventObject, "Tags", new Dictionary<string, string>());
        }

        private static object CreateTwitchUser(string user)
        {
            object twitchUser = Activator.CreateInstance(twitchUserType);
            // Null or blank names become "TestViewer"; " Alice " becomes display name "Alice",
            // username "alice" and user id "rti-test-alice".
            string displayName = string.IsNullOrWhiteSpace(user) ? "TestViewer" : user.Trim();

            SetProperty(twitchUser, "UserId", "rti-test-" + displayName.ToLowerInvariant());
            SetProperty(twitchUser, "Username", displayName.ToLowerInvariant());
            SetProperty(twitchUser, "DisplayName", displayName);
            SetProperty(twitchUser, "Color", "#FFD84D");
            // All role flags are false, so a test user never counts as a VIP, subscriber,
            // moderator or broadcaster.
            SetProperty(twitchUser, "IsVIP", false);
            SetProperty(twitchUser, "IsSubscriber", false);
            SetProperty(twitchUser, "IsModerator", false);
            SetProperty(twitchUser, "IsBroadcaster", false);

            return twitchUser;
        }

        private static object ParseSubTier(string value)
        {
            // Null becomes an empty string, which falls through every check and yields tier One.
            string lower = (value ?? "").Trim().ToLowerInvariant();

            // "prime" must match exactly after trimming and lowercasing.
            if (lower == "prime")
            {
                return ParseEnumValue(subTierEnumType, "Prime");
            }

            // Tier three is tested before tier two, and most checks are substring matches; "Tier
            // 3000" lowercases to "tier 3000", contains "3000", and gives Three.
            if (lower.Contains("3000") ||
                lower.Contains("tier 3") ||
                lower.Contains("tier3") ||
                lower == "3" ||
                lower == "three")
            {
                return ParseEnumValue(subTierEnumType, "Three");
            }

            if (lower.Contains("2000") ||
                lower.Contains("tier 2") ||
                lower.Contains("tier2") ||
                lower == "2" ||
                lower == "two")
            {
                return ParseEnumValue(subTierEnumType, "Two");
            }

            // Anything unmatched, including "1000" or "tier 1", gives tier One.
            return ParseEnumValue(subTierEnumType, "One");
        }

        private static object ParseEnumValue(Type enumType, string value)
        {
            return Enum.Parse(enumType, value);
        }

        private static string GetEventUserDisplayName(object eventObject)
        {
            // Without a User object, or with blank DisplayName and Username, the name falls back
            // to "TwitchViewer".
            object userObject = GetPropertyValue(eventObject, "User");
            if (userObject == null)
            {
                return "TwitchViewer";
            }

            string displayName = GetStringProperty(userObject, "DisplayName", "");
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            string username = GetStringProperty(userObject, "Username", "");
            if (!string.IsNullOrWhiteSpace(username))
            {
                return username;
            }

            return "TwitchViewer";
        }

        private static object GetPropertyValue(object target, string propertyName)
        {
            if (target == null)
            {
                return null;
            }

            // Only public instance properties are found; a null target or a missing property gives
            // null.
            PropertyInfo property = target.GetType().GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance);

            return property?.GetValue(target);
        }

        private static string GetStringProperty(object target, string propertyName, string fallback = "")
        {
            object value = GetPropertyValue(target, propertyName);
            // Null values use the fallback; anything else goes through ToString, so an enum gives
            // its member name.
            return value == null ? fallback : value.ToString() ?? fallback;
        }

        private static int GetIntProperty(object target, string propertyName, int fallback = 0)
        {
            object value = GetPropertyValue(target, propertyName);
            // Only a boxed int is accepted; a long, string or missing value gives the fallback.
            return value is int intValue ? intValue : fallback;
        }

        private static Dictionary<string, string> GetStringDictionaryProperty(object target, string propertyName)
        {
            var result = new Dictionary<string, string>();

            object value = GetPropertyValue(target, propertyName);
            if (value == null)
            {
                return result;
            }

            // An exact Dictionary<string, string> is returned as the event's own instance rather
            // than a copy.
            if (value is Dictionary<string, string> dictionary)
            {
                return dictionary;
            }

            // Other dictionaries are copied with keys and values stringified; null keys are
            // skipped, null values become "", and keys with equal text overwrite earlier ones.
            if (value is IDictionary idictionary)
            {
                foreach (object key in idictionary.Keys)
                {
                    if (key == null)
                    {
                        continue;
                    }

                    object item = idictionary[key];
                    result[key.ToString() ?? ""] = item?.ToString() ?? "";
                }
            }

            // Values that are not dictionaries at all give an empty map.
            return result;
        }

        private static void SetProperty(object target, string propertyName, object value)
        {
            PropertyInfo property = target.GetType().GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance);

            // Properties missing on the mod's type are skipped silently, so simulated events fill
            // in only the fields that exist.
            if (property == null)
            {
                return;
            }

            // A property with no setter or with a value of the wrong type makes SetValue throw,
            // and that exception reaches the simulate caller.
            property.SetValue(target, value);
        }
    }
}
