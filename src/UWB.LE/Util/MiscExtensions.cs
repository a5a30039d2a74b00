/*
 * Provides a TakeLast extension and UWBSetting, whose static properties keep recent device
 * identifiers and a gain in Application.Current.Properties under fixed keys. Each getter checks
 * the key first and falls back to null, Guid.Empty or 1, so reads work before anything has been
 * stored.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace UWB.Util
{
    public static class MiscExtensions
    {
        /// <summary>
        /// Skips all but the last N items: {1,2,3,4} with N=2 skips 2 and yields {3,4}. Fewer than
        /// N items yields all of them, and N ≤ 0 yields none; the source is enumerated once by
        /// Count and again by Skip.
        /// </summary>
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int N) => source.Skip(Math.Max(0, source.Count() - N));
    }

    public class UWBSetting
    {
        public static string RecentBtAddressUWB
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("RecentBtAddressUWB"))
                {
                    // as string gives null when the stored value is not a string, the same result
                    // as a missing key.
                    return Application.Current.Properties["RecentBtAddressUWB"] as string;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                Application.Current.Properties["RecentBtAddressUWB"] = value;
            }


        }

        public static Guid RecentBtAddressUWBGuid
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("RecentBtAddressUWBGuid"))
                {
                    Guid guid;
                    // The setter stores the Guid as text, so it is parsed back here; text that
                    // does not parse reads as Guid.Empty, like a missing key.
                    if (Guid.TryParse(Application.Current.Properties["RecentBtAddressUWBGuid"].ToString(), out guid))
                        return guid;
                    else
                        return Guid.Empty;
                }
                else
                {
                    return Guid.Empty;
                }
            }
            set
            {
                Application.Current.Properties["RecentBtAddressUWBGuid"] = value.ToString();
            }
        }

        public static string RecentBtAddressBP
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("RecentBtAddressBP"))
                {
                    return Application.Current.Properties["RecentBtAddressBP"] as string;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                Application.Current.Properties["RecentBtAddressBP"] = value;
            }


        }

        public static double GainUWB
        {
            get
            {
                if (Application.Current.Properties.ContainsKey("GainUWB"))
                {
                    var val = Application.Current.Properties["GainUWB"] as string;
                    if (val == null || val == "")
                        return 1;
                    else
                        return Convert.ToDouble(val);
                }
                else
                {
                    return 1;
                }
            }
            set
            {
                // Stores the gain as text, which the getter converts back.
                Application.Current.Properties["GainUWB"] = value.ToString();
            }

        }
    }
}
