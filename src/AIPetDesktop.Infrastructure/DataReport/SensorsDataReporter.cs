/*
 * Wraps a SensorsDataTracker behind IDataReporter. The constructor builds the tracker, fills the
 * static _server, and then initialises the tracker with the native device id, that server and the
 * predefined common properties. Most calls go straight on to the tracker, and profile calls turn
 * UserPropertyEnum keys into their description strings first. The methods that check _server do
 * nothing while it is empty.
 */
using System;
using System.Collections.Generic;
using AIPetDesktop.Infrastructure.App;
using AIPetDesktop.Infrastructure.Device;
using Microsoft.Extensions.Logging;

namespace AIPetDesktop.Infrastructure.DataReport
{
    public partial class SensorsDataReporter<AppContextProvidor> : IDataReporter where AppContextProvidor : IAppContext
    {
        /// <summary>
        /// Static, so every instance shares one value. InitSensorsServerUrl fills it during
        /// construction, and while it stays empty the guarded methods below are no-ops.
        /// </summary>
        private static string _server = "";
        private readonly ILogger _logger;

        public SensorsDataTracker? sensorsDataTracker { get; set; }
        /// <summary>
        /// When the tracker is null, a new empty dictionary is returned on each read, so entries
        /// written to it are not kept.
        /// </summary>
        public Dictionary<string, object> PublicProperty => sensorsDataTracker?.PublicProperty ?? new Dictionary<string, object>();

        public SensorsDataReporter(ILogger logger)
        {
            _logger = logger;
            sensorsDataTracker = new SensorsDataTracker();
            // Must run before Init below, which takes _server as its server url.
            InitSensorsServerUrl();
            var predefinedCommonProperties = GetSensorPredefinedCommonProperties();
            // "log.data" reaches the tracker as the local log file path of its consumer.
            sensorsDataTracker.Init(DeviceInfoManager.GetNativeDeviceId(), _server, new OnFailedCallback(), "log.data", predefinedCommonProperties);
        }

        public void TrackSignUp(string uid)
        {
            // Unlike the guarded methods, this forwards even when _server is empty.
            sensorsDataTracker.TrackSignUp(uid);
        }

        public void TrackUserInfo(UserPropertyEnum userPropertyEnum, object value)
        {
            // The enum value is turned into its description string, which becomes the profile key
            // for this single-entry update.
            sensorsDataTracker.SetUserProfile(new Dictionary<string, object>() { { PropertyEnumHelper.GetUserPropertyDescription(userPropertyEnum), value } });
        }

        /// <summary>
        /// Only this method and Flush catch exceptions. On failure, the log line names the event
        /// and the property keys, but not the values.
        /// </summary>
        public void TrackEvent(string eventName, Dictionary<string, object>? props = null, Func<string>? customDistinctIdFun = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(_server))
                {
                    sensorsDataTracker.TrackEvent(eventName, props, customDistinctIdFun);
                }
            }
            catch (Exception ex)
            {
                var propslog = "";
                if (props != null)
                {
                    foreach (var item in props)
                    {
                        propslog = "\t" + propslog + item.Key;
                    }
                }
                _logger?.LogError(ex, $"TrackEvent {eventName} error:" + propslog);
            }
        }

        /// <summary>
        /// Each enum key becomes its description string through the indexer. If two enum values
        /// share a description, the one enumerated later wins.
        /// </summary>
        public void SetUserProfile(Dictionary<UserPropertyEnum, object> props)
        {
            if (!string.IsNullOrEmpty(_server))
            {
                Dictionary<string, object> tmpProps = new Dictionary<string, object>();
                foreach (var prop in props)
                {
                    tmpProps[PropertyEnumHelper.GetUserPropertyDescription(prop.Key)] = prop.Value;
                }
                sensorsDataTracker.SetUserProfile(tmpProps);
            }
        }

        /// <summary>
        /// Same key conversion as SetUserProfile, but sent as a set-once profile update.
        /// </summary>
        public void SetUserProfileOnce(Dictionary<UserPropertyEnum, object> props)
        {
            if (!string.IsNullOrEmpty(_server))
            {
                Dictionary<string, object> tmpProps = new Dictionary<string, object>();
                foreach (var prop in props)
                {
                    tmpProps[PropertyEnumHelper.GetUserPropertyDescription(prop.Key)] = prop.Value;
                }
                sensorsDataTracker.SetUserProfileOnce(tmpProps);
            }
        }

        /// <summary>
        /// Keys are already strings here, so the dictionary is passed through unchanged.
        /// </summary>
        public void SetUserProfileAppend(Dictionary<string, object> props)
        {
            if (!string.IsNullOrEmpty(_server))
            {
                sensorsDataTracker.SetUserProfileAppend(props);
            }
        }

        public void SetUserProfileIncrement(Dictionary<string, object> props)
        {
            if (!string.IsNullOrEmpty(_server))
            {
                sensorsDataTracker.SetUserProfileIncrement(props);
            }
        }

        public void Flush()
        {
            try
            {
                if (!string.IsNullOrEmpty(_server))
                {
                    sensorsDataTracker.Flush();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Flush error");
            }

        }

        /// <summary>
        /// Writes into the tracker's public-property table, which TrackEvent attaches to every
        /// later event. This runs without the _server check.
        /// </summary>
        public void TrackPublicProperty(PublicPropertyEnum publicPropertyEnum, object value)
        {
            sensorsDataTracker.SetPublicProperty(publicPropertyEnum, value);
        }
    }
}
