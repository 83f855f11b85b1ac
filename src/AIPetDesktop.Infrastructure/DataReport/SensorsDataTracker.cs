/*
 * Sends events and user-profile changes through a SensorsAnalytics client under one distinct id:
 * the user id after a non-empty TrackSignUp, otherwise the device id, unless a caller supplies its
 * own. Init must run first, because it creates the consumer and client and registers the common
 * properties. Every send passes through PreprocessProperties, which drops null values, turns
 * unsupported types into JSON and stamps $is_login_id. Events also receive the shared
 * PublicProperty table. SafeExcute and Dispose share isDisposed and runningActionCount, so that
 * once disposal starts no new call reaches sa, and sa is flushed and shut down only after the
 * running calls end.
 */
using SensorsData.Analytics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using AIPetDesktop.Infrastructure.Extensions;

namespace AIPetDesktop.Infrastructure.DataReport
{
    public class SensorsDataTracker : IDisposable
    {

        private SensorsAnalytics? sa = null;
        private string deviceId = "";
        /// <summary>
        /// Set by TrackSignUp. When it is non-empty it becomes the distinct id and makes
        /// $is_login_id true.
        /// </summary>
        public string uid = "";
        /// <summary>
        /// Keys are the Description strings of PublicPropertyEnum values. AttachPublicProperties
        /// copies them into each event unless the caller already passed that key.
        /// </summary>
        public Dictionary<string, object> PublicProperty { get; set; } = new Dictionary<string, object>();
        private ICallback failCallBack;

        private long isDisposed = 0;     //  0 : 检测释放状态， 1 禁止检测
        private long runningActionCount = 0;         //  当前正在运行中的原子进程数量

        public void Init(string deviceId, string serverUrl, ICallback failCallBack, string localLogFilePath, Dictionary<string, object> predefinedCommonProperties)
        {
            this.deviceId = deviceId;
            this.failCallBack = failCallBack;

            // The consumer reports failed sends to the caller's failCallBack.
            var consumer = new NewClientConsumer(serverUrl, localLogFilePath, 10, 5 * 60 * 1000, failCallBack, ScheduledStyle.NEW, 1000);

            sa = new SensorsAnalytics(consumer, false);

            // The common properties go through the same cleanup as each event, so unsupported
            // types become JSON here too.
            var predefinedCommonProps = PreprocessProperties(predefinedCommonProperties).props;

            // PreprocessProperties always adds $is_login_id. Removing it here leaves the login
            // flag to be stamped per call instead of being fixed once as a super property.
            predefinedCommonProps.Remove("$is_login_id");
            sa.RegisterSuperPropperties(predefinedCommonProps);
        }

        public void TrackEvent(string eventName, Dictionary<string, object>? props, Func<string>? customDistinctIdFun = null)
        {
            SafeExcute(() =>
            {
                var (disId, p) = PreprocessProperties(props, customDistinctIdFun);
                // Caller properties are merged with the public table before the event is sent.
                var finallyProps = AttachPublicProperties(p);
                sa.Track(disId, eventName, finallyProps);
            });
        }

        public void TrackSignUp(string uid)
        {
            SafeExcute(() =>
            {
                // A null uid is stored as empty. A later call with null or empty therefore
                // switches the distinct id back to the device id, without any sign-up.
                this.uid = uid ?? "";
                if (!string.IsNullOrEmpty(uid))
                {
                    // Links the new user id to the device id that was used before sign-up.
                    sa.TrackSignUp(uid, deviceId);
                }
            });
        }

        public void SetPublicProperty(PublicPropertyEnum publicPropertyEnum, object value)
        {
            try
            {
                // The key is the enum value's Description. Without one, the method returns and
                // nothing changes.
                var publicPropertyKey = publicPropertyEnum.GetCustomAttribute<DescriptionAttribute>()?.Description;
                if (string.IsNullOrEmpty(publicPropertyKey))
                {
                    return;
                }
                // The three branches remove, update or add the key. A null value for an absent key
                // matches none of them and changes nothing.
                if (PublicProperty.ContainsKey(publicPropertyKey) && value == null) // 有 当前属性 & 属性值 是null； 移除当前属性
                {
                    PublicProperty.Remove(publicPropertyKey);
                }
                else if (PublicProperty.ContainsKey(publicPropertyKey) && value != null) // 有 当前属性 & 属性值 ！= null； 更新属性
                {
                    // An update converts unsupported types to JSON here. An add stores the value
                    // as given, and AttachPublicProperties converts it when an event is sent.
                    PublicProperty[publicPropertyKey] = IsValidPropertyType(value) ? value : value.ToJson();
                }
                else if (!PublicProperty.ContainsKey(publicPropertyKey) && value != null) // 没有 当前属性 & 属性值 != null； 添加属性
                {
                    PublicProperty.Add(publicPropertyKey, value);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SetUserInfo error: " + ex.Message);
            }
        }

        public void SetUserProfile(Dictionary<string, object> props)
        {
            SafeExcute(() =>
            {
                var (disId, p) = PreprocessProperties(props);
                // Every profile call uses the same distinct id and $is_login_id stamping as
                // events, but without public properties.
                sa.ProfileSet(disId, p);
            });
        }

        public void SetUserProfileOnce(Dictionary<string, object> props)
        {
            SafeExcute(() =>
            {
                var (disId, p) = PreprocessProperties(props);
                sa.ProfileSetOnce(disId, p);
            });
        }

        public void SetUserProfileIncrement(Dictionary<string, object> props)
        {
            SafeExcute(() =>
            {
                var (disId, p) = PreprocessProperties(props);
                sa.ProfileIncrement(disId, p);
            });
        }

        public void SetUserProfileAppend(Dictionary<string, object> props)
        {
            SafeExcute(() =>
            {
                var (disId, p) = PreprocessProperties(props);
                sa.ProfileAppend(disId, p);
            });
        }

        private (string id, Dictionary<string, object> props) PreprocessProperties(Dictionary<string, object>? props, Func<string>? customDistinctIdFun = null)
        {
            // For example, with uid "" and deviceId "d1", props {a:1, b:null} becomes ("d1", {a:1,
            // $is_login_id:false}). A customDistinctIdFun overrides the id, but not the login
            // flag.
            var disId = string.IsNullOrEmpty(uid) ? deviceId : uid;
            if (customDistinctIdFun != null)
            {
                disId = customDistinctIdFun();
            }

            var isLogin = !string.IsNullOrEmpty(uid);
            Dictionary<string, object> p = new Dictionary<string, object>();
            if (props != null)
            {
                foreach (var item in props)
                {
                    if (!p.ContainsKey(item.Key) && item.Value != null)
                    {
                        p.Add(item.Key, IsValidPropertyType(item.Value) ? item.Value : item.Value.ToJson());
                    }
                    else if (p.ContainsKey(item.Key) && item.Value != null) // 简单的覆盖操作
                    {
                        p[item.Key] = IsValidPropertyType(item.Value) ? item.Value : item.Value.ToJson();
                    }
                }
            }
            // Set after the loop, so it overwrites any $is_login_id the caller passed in.
            p["$is_login_id"] = isLogin;
            return (disId, p);
        }

        private Dictionary<string, object> AttachPublicProperties(Dictionary<string, object>? props)
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            try
            {
                if (props != null)
                {
                    foreach (var item in props)
                    {
                        p.Add(item.Key, item.Value);
                    }
                }
                if (PublicProperty != null)
                {
                    foreach (var item in PublicProperty)
                    {
                        if (!p.ContainsKey(item.Key)) // 上层传了自定义属性，那么自定义属性优先展示
                        {
                            p.Add(item.Key, IsValidPropertyType(item.Value) ? item.Value : item.Value.ToJson());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // If copying threw, the catch swallows the exception and the event goes out with
            // whatever had been copied before it.
            return p;
        }

        private bool IsNumber(object value)
        {
            return value is sbyte || value is int || value is long || value is byte || value is ushort ||
                value is uint || value is ulong || value is decimal || value is short || value is float || value is double;
        }

        private bool IsValidPropertyType(object value)
        {
            // Only an exact List<string> counts as a list. Other collections, such as string
            // arrays, are sent as JSON.
            return IsNumber(value) || value is string || value is DateTime || value is bool || value is List<string>;
        }

        /// <summary>
        /// Runs the action only when disposal hasn't begun. A refused call is reported through
        /// failCallBack instead of throwing.
        /// </summary>
        private void SafeExcute(Action action)
        {
            if (Interlocked.Read(ref isDisposed) == 1)
            {
                failCallBack.OnFailed(new FailedData(FailedData.TYPE_OTHER_ERROR, "the sensorsAnalytics was closed"));
                return;
            }

            Interlocked.Increment(ref runningActionCount);
            try
            {
                // Checked again after the increment. Dispose either sees the count above zero and
                // waits, or has already set the flag, which stops the action here.
                if (Interlocked.Read(ref isDisposed) == 1)
                {
                    failCallBack.OnFailed(new FailedData(FailedData.TYPE_OTHER_ERROR, "the sensorsAnalytics was closed"));
                    return;
                }
                action.Invoke();
            }
            finally
            {
                Interlocked.Decrement(ref runningActionCount);
            }
        }

        public void Flush()
        {
            // Calls sa directly instead of going through SafeExcute. It is not refused after
            // disposal, and Dispose does not count it.
            sa.Flush();
        }

        public void Dispose()
        {
            //  0 : 检测释放状态私有变量, 0 : 表示还没释放过, 1 : 表示已经释放过
            if (Interlocked.CompareExchange(ref isDisposed, 1, 0) == 1)
            {
                return;
            }
            else
            {
                //  Spin 等待 有效使用 sa 方法的行为执行完成
                var spin = new SpinWait();
                // Waits until every running action has finished, so none is still using sa when it
                // is flushed and shut down.
                while (Interlocked.Read(ref runningActionCount) > 0)
                {
                    spin.SpinOnce();
                }

                // Buffered data is flushed before shutdown, after every counted action has
                // returned.
                sa.Flush();
                sa.Shutdown();
            }
        }
    }

    /// <summary>
    /// Passed to the consumer to receive failed sends and refused calls. Its OnFailed body is
    /// empty, so these reports have no effect.
    /// </summary>
    class OnFailedCallback : ICallback
    {
        private int FailedCount;
        public void OnFailed(FailedData failedData)
        {

        }
    }
}
