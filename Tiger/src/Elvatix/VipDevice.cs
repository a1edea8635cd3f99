/*
 * Abstract base for card devices that also picks and caches the device instance shared by the
 * whole process. Current finds a type name from DeviceType, from make.ini or from a default
 * option, then builds the device through Create. Create loads it from a DLL beside the application
 * or from the entry assembly. Subclasses supply Beep, Read, Write and Invoke, and ElvatixSchema
 * checks the static Value before it encodes or decodes.
 */
using System;
using System.Reflection;
using System.Text;
using Jalmevik;
using Jalmevik.Forest;

namespace Elvatix
{
    /// <summary>
    /// 代表一个卡片付出机。
    /// </summary>
    public abstract class VipDevice
    {
        private static VipDevice device = null;
        public static string DeviceType = string.Empty;

        /// <summary>
        /// 得到或配置当前卡片付出机。
        /// </summary>
        public static VipDevice Current
        {
            get
            {
                // A DeviceVirtual counts as no device, so every access after a failed load tries
                // again to create the real one.
                if (device == null || device is Elvatix.DeviceVirtual)
                {
                    string dev_type = "";
                    // An explicit DeviceType is used as given; only names read from make.ini pass
                    // through the switch below.
                    if (DeviceType != string.Empty)
                    {
                        dev_type = DeviceType;
                    }
                    else
                    {
                        if (System.IO.File.Exists(NoName.ApplicationPath + "\\" + "make.ini"))
                        {
                            OptionCarry make_ini = new OptionCarry("make.ini");
                            dev_type = make_ini.GetString("NFC", "DeviceName");
                        }
                        switch (dev_type)
                        {
                            case "明华澳汉RF-EYE-U010":
                            case "Elvatix.DeviceBabyU010":
                            case "明华澳汉RF-EYE-U010-CY":
                                dev_type = "Elvatix.DeviceBabyU010";
                                break;
                            // An empty name, from a missing file or a missing entry, falls back to
                            // the UsbReader option or its default.
                            case "":
                                dev_type = OptionCarry.Default.GetString("Main", "UsbReader", "Elvatix.dev-EYE-U010");
                                break;
                        }
                    }
                    device = Create(dev_type);
                }

                // When Create returns null, the user sees an error and a DeviceVirtual is cached;
                // the next access replaces it if creation then succeeds.
                if (device == null)
                {
                    MsgBox.ShowError("加载读卡器驱动程序失败。");
                    device = new Elvatix.DeviceVirtual();
                }

                return device;
            }
        }

        /// <summary>
        /// 创建一个付出机。
        /// </summary>
        /// <returns></returns>
        public static VipDevice Create(string name)
        {
            VipDevice dev = null;
            try
            {
                Assembly assem = null;
                try
                {
                    // A missing DLL is ignored here; other load errors reach the outer catch, are
                    // saved, and leave the result null.
                    assem = Assembly.LoadFrom(NoName.ApplicationPath + "\\" + name + ".dll");
                }
                catch (System.IO.FileNotFoundException)
                {
                }

                string typename;
                if (assem == null)
                {
                    assem = Assembly.GetEntryAssembly();
                    typename = name;
                }
                else
                {
                    // A loaded DLL must expose its device as Elvatix.DeviceBaby; the name then
                    // only picks the file.
                    typename = "Elvatix.DeviceBaby";
                }

                dev = assem.CreateInstance(typename) as VipDevice;
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }

            return dev;
        }

        public static string Value { get; set; }
        internal protected static void CheckHashValue()
        {
            // Compares Value with a fixed string and throws a plain Exception on any mismatch,
            // including a null Value.
            if (Value != "21784563") throw new Exception("当前程序无权访问 ElvatixSchema 。");
        }

        public abstract void Beep(bool okay);
        public abstract VipDeviceStatus Read(out string card_id);
        public abstract VipDeviceStatus Write(string card_id);
        public abstract object Invoke(string method, params object[] args);
    }
}
