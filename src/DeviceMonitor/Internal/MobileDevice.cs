/*
 * Holds the identity and state of one phone connected over USB, together with the child device
 * nodes (DeviceInfo) found under it. AddSubDevice keeps the child list free of entries that
 * DevEqual treats as equal, meaning the same instance id and model. IsSubDevice decides whether a
 * node belongs to this phone by checking, case-insensitively, whether the node's parent instance
 * id appears inside this device's InstanceId. Lookups then pick out the storage child and a child
 * whose driver is not working, preferring an ODB child over an ADB one. ReleaseSubDeviceList
 * empties the child list, and none of the members take a lock.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Elvidor.DeviceMonitor.Internal
{
    class MobileDevice : IMobileDevice
    {
        /// <summary>
        /// Child nodes of this phone. Entries are added only through AddSubDevice and removed only
        /// by ReleaseSubDeviceList.
        /// </summary>
        private List<DeviceInfo> _subDevicesList = null;
        private string _brand;
        private string _model;
        private string _instanceId;
        private string _compatiableId;
        private string _devicePath;
        private bool _isCompositeDevice;
        private bool _isTurnOnUsbDebug;
        private bool _isDriverAvaliable;
        private bool _isHasOdb;
        private ILog _logger = null;

        public string Brand
        {
            get
            {
                return _brand;
            }
            set
            {
                if (value != _brand)
                {
                    _brand = value;
                }
            }
        }

        public string Model
        {
            get
            {
                return _model;
            }
            set
            {
                if (value != _model)
                {
                    _model = value;
                }
            }
        }

        public string InstanceId
        {
            get
            {
                return _instanceId;
            }
            set
            {
                if (value != _instanceId)
                {
                    _instanceId = value;
                }
            }
        }

        public string CompatiableId
        {
            get
            {
                return _compatiableId;
            }
            set
            {
                if (value != _compatiableId)
                {
                    _compatiableId = value;
                }
            }
        }


        /// <summary>
        /// The first HID_LEN characters are lowercased and the rest is kept as given. If the value
        /// is null or shorter than HID_LEN, Substring throws, the error is logged, and the previous
        /// path is kept. A value exactly HID_LEN long is stored entirely in lowercase.
        /// </summary>
        public string DevicePath
        {
            get
            {
                return _devicePath;
            }
            set
            {
                try
                {
                    String str1 = value.Substring(0, WinDeviceBase.HID_LEN);
                    String str2 = value.Substring(WinDeviceBase.HID_LEN);
                    str1 = str1.ToLower();
                    _devicePath = str1 + str2;
                }
                catch (Exception ex)
                {
                    _logger.Error("DevicePath: " + value + " is invalid. Error: " + ex.Message);
                }
            }
        }

        public bool IsCompositeDevice
        {
            get
            {
                return _isCompositeDevice;
            }
            set
            {
                if (value != IsCompositeDevice)
                {
                    _isCompositeDevice = value;
                }
            }
        }


        public bool IsTurnOnUsbDebug
        {
            get
            {
                return _isTurnOnUsbDebug;
            }
            set
            {
                if (value != _isTurnOnUsbDebug)
                {
                    _isTurnOnUsbDebug = value;
                }
            }
        }


        public bool IsDriverAvaliable
        {
            get
            {
                return _isDriverAvaliable;
            }
            set
            {
                if (value != _isDriverAvaliable)
                {
                    _isDriverAvaliable = value;
                }
            }
        }

        public bool IsHasOdb
        {
            get
            {
                return _isHasOdb;
            }
            set
            {
                if (value != _isHasOdb)
                {
                    _isHasOdb = value;
                }
            }
        }


        /// <summary>
        /// IsCompositeDevice starts as true, and every string starts as null. InstanceId must
        /// therefore be set before IsSubDevice runs, because it calls ToUpper on it.
        /// </summary>
        public MobileDevice()
        {
            _brand = null;
            _model = null;
            _instanceId = null;
            _compatiableId = null;
            _devicePath = null;
            _isCompositeDevice = true;
            _isTurnOnUsbDebug = false;
            _isDriverAvaliable = false;
            _isHasOdb = false;
            _subDevicesList = new List<DeviceInfo>();

            _logger = LogManager.GetLogger("MobileDevice");
        }

        /// <param name="subDevice">子设备</param>
        public bool FindDevice(DeviceInfo subDevice)
        {
            foreach (DeviceInfo info in _subDevicesList)
            {
                if (StaticFunctionTools.DevEqual(subDevice, info))
                {
                    return true;
                }
            }
            return false;
        }

        /// <param name="subDevice">子设备</param>
        public void AddSubDevice(DeviceInfo subDevice)
        {
            // A duplicate, meaning the same instance id and model, is silently ignored.
            if (FindDevice(subDevice) == false)
            {
                _subDevicesList.Add(subDevice);
            }
        }

        /// <summary>
        /// This is a substring test on upper-cased ids, not an equality test. For example, a parent
        /// id of "usb\vid_1\sn" matches a self id of "USB\VID_1\SN" and any longer id that contains
        /// it. A null or empty parent id returns false before any comparison.
        /// </summary>
        public bool IsSubDevice(DeviceInfo subDevice)
        {
            string parentDeviceId = subDevice.ParentInstanceId;

            if (string.IsNullOrEmpty(parentDeviceId))
            {
                _logger.Debug("Special situation: Parent instance id is null.");
                return false;
            }

            parentDeviceId = parentDeviceId.ToUpper();
            string selfDeviceId = this.InstanceId.ToUpper();

            return selfDeviceId.Contains(parentDeviceId);
        }

        /// <summary>
        /// Only empties the list and does not otherwise act on the DeviceInfo objects it held.
        /// </summary>
        public void ReleaseSubDeviceList()
        {
            StaticFunctionTools.FreeDeviceInfoList(_subDevicesList);
        }

        /// <summary>
        /// This is a case-sensitive substring search over the stored path. Because the setter
        /// lowercased the path prefix, a serial number that falls inside the first HID_LEN
        /// characters matches only in lowercase.
        /// </summary>
        public bool FindSerialNumber(string serialNum)
        {
            if (_devicePath == null || _devicePath == "")
            {
                return false;
            }
            else
            {
                if (DevicePath.Contains(serialNum))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetSubDevicesCount()
        {
            int count = 0;

            count = _subDevicesList.Count;

            return count;
        }

        /// <summary>
        /// Picks the instance id of a child whose DeviceClass is exactly "USB" by ordinal
        /// comparison. If several match, the last one in the list wins. If none match, it returns
        /// null.
        /// </summary>
        public string GetStorageInstanceId()
        {
            string storageId = null;
            foreach (DeviceInfo info in _subDevicesList)
            {
                if (string.CompareOrdinal(info.DeviceClass,"USB") == 0)
                {
                    storageId = info.InstanceId;
                }
            }
            return storageId;
        }

        /// <summary>
        /// Among children whose driver is not working, the last ODB child wins. The last ADB child
        /// is returned only when no such ODB child exists. For example, children [ADB bad, ODB bad]
        /// return the ODB id, [ADB bad] returns the ADB id, and a list with no bad children returns
        /// null.
        /// </summary>
        public string GetSubDeviceThatDriverNotOk()
        {
            string stage = null;
            string subUsbFile = null;

            foreach (DeviceInfo info in _subDevicesList)
            {
                if ((info.DeviceModel == DevUsbModel.ModelUsbODB) && (info.IsDriverOk == false))
                {
                    subUsbFile = info.InstanceId;
                }
                if ((info.DeviceModel == DevUsbModel.ModelUsbAdb) && (info.IsDriverOk == false))
                {
                    stage = info.InstanceId;
                }
            }
            if (!string.IsNullOrEmpty(subUsbFile))
            {
                return subUsbFile;
            }
            return stage;    
        }
    }
}
