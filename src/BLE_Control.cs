/*
 * Finds a named Bluetooth LE device with a Windows DeviceWatcher, connects to it and pairs it if
 * needed. For each of two slots it then finds a GATT service and characteristic, records what the
 * characteristic supports and subscribes to its notifications. Slot 0 uses the fff0/fff1 pair and
 * slot 1 the standard Battery service and Battery Level characteristic. The flow is StartMatch,
 * then DeviceWatcher_Added calling MatchDeviceState; after that ReadBLE and WriteBLE work on slot
 * 0 and CloseBLE unsubscribes and disposes the device. The per-slot methods share state through
 * arrays indexed by the CurID field, so slots are matched one after another. Async WinRT calls are
 * run with Task.Run and blocked on, and progress goes out through BLEStatusEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BLELib
{
    /// <summary>
    /// 蓝牙通信
    /// </summary>
    public partial class BLE_Control
    {
        /// <summary>
        /// The device being worked with. GetDeviceServices sets it before any service lookup,
        /// MatchDeviceState attaches the connection handler to it, and Close disposes it, so every
        /// step after the first connect assumes it is not null.
        /// </summary>
        BluetoothLEDevice ble_Device;
        /// <summary>
        /// Holds the full service list from the last successful uncached fetch in getService. It is
        /// stored whenever that fetch succeeds, even when the list is empty.
        /// </summary>
        IReadOnlyList<GattDeviceService> ble_Services;
        /// <summary>
        /// Per-slot service and characteristic found by GetServiceAsync and GetCharacteristicAsync.
        /// Index 0 and 1 follow serviceGuid and characteristicGuid, and every per-slot method
        /// indexes them with CurID.
        /// </summary>
        GattDeviceService[] ble_Service = new GattDeviceService[2];
        GattCharacteristic[] ble_Characteristic = new GattCharacteristic[2];
        /// <summary>
        /// Set by GetCharacteristicOperations for whichever slot ran last, and left null unless
        /// that characteristic has exactly one presentation format. ReadData passes it to
        /// BLE_Info.FormatValueByPresentation.
        /// </summary>
        GattPresentationFormat presentationFormat;
        /// <summary>
        /// Buffer from the last successful read in ReadData. It is kept so the hex conversion works
        /// on the same value that was formatted.
        /// </summary>
        IBuffer ble_result;
        /// <summary>
        /// Public so callers can inspect the watcher, but StartBleDeviceWatcher replaces it on each
        /// call and StopBleDeviceWatcher stops whichever instance is stored at that moment.
        /// </summary>
        public DeviceWatcher DeviceWatcher;
        /// <summary>
        /// Raised for almost every step, success or failure, with publishStr as the sender.
        /// OperationCode is 1 for matching, 3 for reads and 4 for writes. StatusCode carries
        /// results such as 1 for a finished match, 2 and 3 for disconnect and connect, and
        /// notification codes.
        /// </summary>
        public event BLEStatus BLEStatusEvent;
        /// <summary>
        /// In the shown code this is raised only for report 6 notifications on the slot 0
        /// characteristic; all other traffic goes through BLEStatusEvent.
        /// </summary>
        public event BLEStatus BLEMessageEvent;
        /// <summary>
        /// Slot i here pairs with slot i in characteristicGuid. Matching compares against
        /// Guid.ToString(), which gives the lowercase hyphenated form, so these strings must stay
        /// lowercase and hyphenated to match.
        /// </summary>
        string[] serviceGuid = { "0000fff0-0000-1000-8000-00805f9b34fb", "0000180f-0000-1000-8000-00805f9b34fb" };
        string[] characteristicGuid = { "0000fff1-0000-1000-8000-00805f9b34fb", "00002a19-0000-1000-8000-00805f9b34fb" };
        /// <summary>
        /// Filled by FindServiceAsync when the wanted service is found, and only ever written to.
        /// </summary>
        GattDeviceService[] gattService = new GattDeviceService[2];
        /// <summary>
        /// Capability slots filled by GetCharacteristicOperations from the characteristic's
        /// property flags. One characteristic can land in several of them. A slot is only assigned,
        /// never cleared, when a flag is missing.
        /// </summary>
        GattCharacteristic[] gattCharacteristicRead = new GattCharacteristic[2];
        GattCharacteristic[] gattCharacteristicWrite = new GattCharacteristic[2];
        GattCharacteristic[] gattCharacteristicNotify = new GattCharacteristic[2];
        GattCharacteristic[] gattCharacteristicIndicate = new GattCharacteristic[2];

        /// <summary>
        /// Id of the last device whose name matched in DeviceWatcher_Added. MatchDeviceAndService
        /// reads it, so it must be set before matching runs.
        /// </summary>
        string strDeviceId = "";
        /// <summary>
        /// Comma-separated list of wanted device names, set by StartMatch. DeviceWatcher_Added
        /// splits it, and every event also reports it whole as DeviceName.
        /// </summary>
        string strDeviceName = "";
        /// <summary>
        /// Passed as the sender argument of every event raised here.
        /// </summary>
        string publishStr="YXTBLE";
        /// <summary>
        /// Current slot, 0 or 1, set by the loop in MatchDeviceState. The Find, Get and Hook
        /// methods read it rather than taking a parameter, so two matches must not run at the same
        /// time or they would write each other's slots.
        /// </summary>
        int CurID;
        /// <summary>
        /// 开始搜索
        /// </summary>
        /// <param name="strDev"></param>
        public void StartMatch(string strDev)
        {
            try
            {
                // The name list is stored before the watcher starts, because DeviceWatcher_Added
                // can fire as soon as Start is called and reads it.
                strDeviceName = strDev;
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDev,
                    StatusCode = 0,
                    StatusMessage = "开始搜索"
                });
                // Each call creates and starts a new watcher and replaces the DeviceWatcher field.
                StartBleDeviceWatcher();
            }
            catch (Exception ex)
            {
                // A failure to start is reported with the same operation and status codes as the
                // start message; only StatusMessage tells them apart.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDev,
                    StatusCode = 0,
                    StatusMessage = ex.Message
                });
            }
        }
        /// <summary>
        /// ble连接设备与设备下的服务
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private async Task<bool> GetDeviceServices(string id)
        {
            // Returns true only when a device is obtained for the id, is paired or pairs now, and
            // lists at least one service. A null id skips straight to the false return at the end.
            BluetoothLEDevice bleDevice = null;
            bool isPair = false;
            try
            {
                String txt = "GetDeviceServices里面：" + id;
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = txt
                });
                //通过蓝牙设备id,获取ble设备
                if (id != null)
                {
                    // The catch below handles only E_DEVICE_NOT_AVAILABLE. Any other exception,
                    // including one from using a null result here, leaves this method and is
                    // caught by MatchDeviceAndService through the blocking Wait.
                    bleDevice = await BluetoothLEDevice.FromIdAsync(id);
                    //检查设备是否配对
                    isPair = bleDevice.DeviceInformation.Pairing.IsPaired;
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "id !=null"
                    });
                    //未配对的话去配对
                    if (isPair == false)
                    {
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 1,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = "设备未配对，进行配对"
                        });
                        // Pairing is attempted only when the device reports it is not paired. Any
                        // result status other than Paired ends the whole connect attempt with
                        // false.
                        DevicePairingResult result = await bleDevice.DeviceInformation.Pairing.PairAsync();
                        if (result.Status != DevicePairingResultStatus.Paired)
                        {
                            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                            {
                                OperationCode = 1,
                                DeviceName = strDeviceName,
                                StatusCode = 0,
                                StatusMessage = "设备配对失败"
                            });
                            return false;
                        }
                    }
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "设备配对判断结束"
                    });
                }

                // Reached with bleDevice still null only when id was null.
                if (bleDevice != null)
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "bledevice != null"
                    });
                    // The field is set before getService runs because getService reads ble_Device
                    // rather than taking the device as a parameter.
                    ble_Device = bleDevice;
                    return await getService();

                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex) when (ex.HResult == E_DEVICE_NOT_AVAILABLE)
            {
                // HResult is compared with the constant defined near the end of the class, so a
                // device that has gone away gives false with a message instead of an exception.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "蓝牙设备不可用"
                });
                return false;
            }

        }

        /// <summary>
        /// 获取服务
        /// </summary>
        /// <returns></returns>
        private async Task<bool> getService()
        {
            GattDeviceServicesResult ble_GattServices_result = null;
            try
            {
                // The cache is bypassed so the list reflects the device now, not what Windows
                // remembered. MatchDeviceAndService repeats this fetch for each slot.
                ble_GattServices_result = await ble_Device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (ble_GattServices_result.Status == GattCommunicationStatus.Success)
                {
                    //获取服务列表
                    IReadOnlyList<GattDeviceService> ble_GattServices = ble_GattServices_result.Services;
                    ble_Services = ble_GattServices;
                    // A successful fetch with zero services skips the return and ends at the false
                    // return below without raising any event.
                    if (ble_GattServices.Count > 0)
                    {
                        return true;
                    }
                }
                else
                {
                    // Raised for any non-success status, for example Unreachable or AccessDenied.
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "设备不可访问"
                    });
                    return false;
                }
            }
            catch (Exception ex)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = ex.Message
                });
            }
            // Reached after an exception or after a successful fetch that listed no services.
            return false;
        }
        /// <summary>
        /// 查找设备下的指定服务
        /// </summary>
        /// <returns></returns>
        private async Task<GattDeviceService> FindServiceAsync()
        {
            // Returns the service whose UUID equals serviceGuid[CurID], or null. Every null path
            // raises its own event, so callers can stay silent about the cause.
            try
            {
                //请求访问级别
                DeviceAccessStatus accessStatus = await ble_Device.RequestAccessAsync();
                switch (accessStatus)
                {
                    case DeviceAccessStatus.Allowed:
                        // A second uncached fetch, separate from the one in getService, made only
                        // after access has been granted.
                        GattDeviceServicesResult ble_GattServices_result = await ble_Device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                        if (ble_GattServices_result.Status == GattCommunicationStatus.Success)
                        {
                            //获取服务列表
                            IReadOnlyList<GattDeviceService> ble_GattServices = ble_GattServices_result.Services;
                            foreach (var item in ble_GattServices)
                            {
                                // Example: with CurID 1 this looks for
                                // "0000180f-0000-1000-8000-00805f9b34fb". The first match is kept
                                // and the loop stops, so duplicate services are never looked at.
                                if (item.Uuid.ToString() == serviceGuid[CurID])
                                {
                                    gattService[CurID] = item;
                                    return item;
                                }
                            }
                        }
                        else
                        {
                            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                            {
                                OperationCode = 1,
                                DeviceName = strDeviceName,
                                StatusCode = 0,
                                StatusMessage = ble_GattServices_result.Status.ToString()
                            });
                            return null;
                        }
                        // Reached when the fetch succeeded but no service matched, which leads to
                        // the not-found event after the switch.
                        break;
                    default:
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 1,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = "该设备请求访问失败"
                        });
                        return null;
                }
            }
            catch (Exception ex)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "该设备禁止操作: " + ex.Message
                });
                return null;
            }
            // Only the allowed-access path with no matching service gets here; every other path
            // has already returned.
            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
            {
                OperationCode = 1,
                DeviceName = strDeviceName,
                StatusCode = 0,
                StatusMessage = "没有找到服务"
            });
            return null;
        }
        /// <summary>
        /// 获取并匹配服务
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetServiceAsync()
        {
            // The result is stored even when it is null, so a failed slot is cleared rather than
            // keeping a service from an earlier match.
            ble_Service[CurID] = await FindServiceAsync();
            // FindServiceAsync has already reported its own cause, so a missing service produces
            // two events.
            if (ble_Service[CurID] == null)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "没有找到服务"
                });
                return false;
            }
            // The name check accepts either wanted service for either slot: "65520" is 0xFFF0 in
            // decimal and "Battery" is the other accepted name. Any other name fails the slot even
            // though its UUID already matched.
            string serviceName = BLE_Info.GetServiceName(ble_Service[CurID]);
            if ((serviceName == "65520") || (serviceName == "Battery"))
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = serviceName + "服务匹配"
                });
                return true;
            }
            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
            {
                OperationCode = 1,
                DeviceName = strDeviceName,
                StatusCode = 0,
                StatusMessage = serviceName + "服务不匹配"
            });
            return false;
        }
        /// <summary>
        /// 匹配设备状态
        /// </summary>
        /// <returns></returns>
        public bool MatchDeviceState()
        {
            // After the loop this holds the outcome of the last slot tried. It is true only when
            // every slot passed, because the loop stops at the first failure.
            bool result = false;          
            // Each service slot runs in turn. A failed service or characteristic step stops the
            // loop, as both slots are needed.
            for (int i = 0; i < serviceGuid.Count(); i++)
            {
                // Set before the two match calls because every method below them reads CurID
                // instead of taking the slot as an argument.
                CurID = i;
                result = MatchDeviceAndService();
                if (result == true)
                {
                    result = MatchCharacteristic();
                }
                if (result == false)
                {
                    break;
                }


            }
            
            // This runs even when matching failed, and it runs again on each call. The handler is
            // taken off first so that repeated matches attach it once. ble_Device must not be null
            // here.
            ble_Device.ConnectionStatusChanged -= ble_Device_ConnectionStatusChanged;
            ble_Device.ConnectionStatusChanged += ble_Device_ConnectionStatusChanged;
            // Reported even when matching failed, so callers must judge success from the return
            // value, not from this event.
            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
            {
                OperationCode = 1,
                DeviceName = strDeviceName,
                StatusCode = 0,
                StatusMessage = "注册设备连接状态改变事件！"
            });
            return result;
        }
        /// <summary>
        /// 匹配设备与服务
        /// </summary>
        /// <returns></returns>
        private bool MatchDeviceAndService()
        {
            bool result = false;
            try
            {
                // The device id is echoed before connecting so the event log shows which device
                // was tried.
                String txt = "GetDeviceServices前：" + strDeviceId;
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = txt
                });
                // The async chain runs on the thread pool and is blocked on with Wait(), so a
                // caller with a synchronization context (a UI thread) does not deadlock.
                Task<bool> ble_Service_result = Task.Run(() => GetDeviceServices(strDeviceId));
                // Wait rethrows any failure as an AggregateException, which the catch below turns
                // into a false result and a message.
                ble_Service_result.Wait();
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "GetDeviceServices后"
                });
                // GetDeviceServices runs again for every slot, so the device lookup, pairing check
                // and service listing all repeat for slot 1.
                result = ble_Service_result.Result;
                //如果找到对应的GATT服务
                if (result)
                {
                    // Reported once the device and its service list are in hand; the service for
                    // the current slot is matched next and decides the final result.
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "BLE Add 设备连接成功！"
                    });

                    //获取特征，并订阅通知
                    Task<bool> ble_result = Task.Run(() => GetServiceAsync());
                    ble_result.Wait();
                    result = ble_result.Result;
                }
                // True only when both the connection step and the service match for the current
                // slot succeeded.
                return result;
            }
            catch (Exception ex)
            {
                String txt = "设备和服务不可访问：" + ex.Message;
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = txt
                });
                return false;
            }
        }
        /// <summary>
        /// 匹配特征信息
        /// </summary>
        /// <returns></returns>
        private bool MatchCharacteristic()
        {
            // Runs three steps in order, each only if the previous one passed: find the
            // characteristic, record its operations, then subscribe. A later step needs the slot
            // that the earlier one filled.
            bool result = false;
            try
            {
                Task<bool> ble_result = Task.Run(() => GetCharacteristicAsync());
                ble_result.Wait();
                result = ble_result.Result;
                //如果找到对应的GATT特征
                if (result)
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "特征获取成功！"
                    });
                    //获取特征操作状态
                    Task<bool> bleResult = Task.Run(() => GetCharacteristicOperations());
                    bleResult.Wait();
                    result = bleResult.Result;

                }
                if (result)
                {
                    // Result blocks until HookNotify finishes, the same way Wait does in the steps
                    // above.
                    result = Task.Run(() => HookNotify()).Result;
                }
                if (result)
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "订阅特征成功！"
                    });
                }
                // Any exception from the three steps, including one wrapped in an
                // AggregateException, ends in the catch below with false.
                return result;
            }
            catch
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "特征不可访问"
                });
                return false;
            }
        }

        /// <summary>
        /// 获取特征
        /// </summary>
        /// <returns></returns>
        private async Task<GattCharacteristic> FindCharacteristicAsync()
        {
            try
            {
                // Access is requested on the service found for the current slot, so
                // GetServiceAsync must already have set ble_Service[CurID].
                DeviceAccessStatus result = await ble_Service[CurID].RequestAccessAsync();
                if (result == DeviceAccessStatus.Allowed)
                {
                    // Unlike the service fetch, characteristics come from the cache. A stale cache
                    // could therefore hide a change on the device.
                    GattCharacteristicsResult characteristicsResult = await ble_Service[CurID].GetCharacteristicsAsync(BluetoothCacheMode.Cached);
                    if (characteristicsResult.Status == GattCommunicationStatus.Success)
                    {
                        foreach (var item in characteristicsResult.Characteristics)
                        {
                            // Example: with CurID 0 this looks for
                            // "0000fff1-0000-1000-8000-00805f9b34fb". The first match is returned.
                            if (item.Uuid.ToString() == characteristicGuid[CurID])
                            {
                                return item;
                            }
                        }
                    }
                    else
                    {
                        String text = "特征值获取失败" + characteristicsResult.Status.ToString();
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 1,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = text
                        });
                        return null;

                    }
                }
                else
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "该服务请求访问失败"
                    });
                    return null;
                }
            }
            catch (Exception ex)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "该服务特征禁止操作: " + ex.Message
                });
                return null;
            }
            // Reached only when access was allowed and the list was read, but no characteristic
            // had the wanted UUID.
            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
            {
                OperationCode = 1,
                DeviceName = strDeviceName,
                StatusCode = 0,
                StatusMessage = "没有找到特征"
            });
            return null;

        }
        private async Task<bool> GetCharacteristicAsync()
        {
            // The result is stored even when it is null. That clears the slot, and later steps in
            // MatchCharacteristic run only when this method returns true.
            ble_Characteristic[CurID] = await FindCharacteristicAsync();
            if (ble_Characteristic[CurID] != null)
            {
                //不同的特征执行不同的解析操作
                string characteristicName = BLE_Info.GetCharacteristicName(ble_Characteristic[CurID]);
                // "65521" is 0xFFF1 in decimal. Either accepted name passes in either slot, as in
                // GetServiceAsync.
                if ((characteristicName == "65521") || (characteristicName=="BatteryLevel"))
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "找到特征" + characteristicName
                    });
                    return true;
                }
                else
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "没有找到特征" + characteristicName
                    });
                    return false;
                }
            }
            else
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "没有找到特征"
                });
                return false;
            }
        }

        /// <summary>
        /// 匹配指定名称的蓝牙
        /// </summary>
        /// <param name="args"></param>
        public void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            try
            {
                // The list is split with no trimming. "A,B" gives "A" and "B", but "A, B" gives "
                // B", which then never equals a device name.
                string[] strName = strDeviceName.Split(',');
                for (int i = 0; i < strName.Length; i++)
                {

                    // The comparison is exact and case-sensitive. Matching continues through the
                    // rest of the list even after a hit.
                    if (args.Name == strName[i])
                    {
                        var id = args.Id;

                        if (id != null)
                        {
                            // The id is stored in a field because MatchDeviceState reads it from
                            // there, not from a parameter.
                            strDeviceId = id;
                            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                            {
                                OperationCode = 1,
                                DeviceName = strDeviceName,
                                StatusCode = 0,
                                StatusMessage = "找到设备"
                            });
                            // The whole match runs synchronously inside the watcher callback,
                            // blocking it until every slot has been tried.
                            if (MatchDeviceState() == true)
                            {
                                // The watcher is stopped only on success, so the search goes on
                                // and later Added events can try again after a failed match.
                                StopBleDeviceWatcher();
                                string txt = "找到设备并且停止搜索,找到的设备编号：" + i.ToString();
                                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                                {
                                    OperationCode = 1,
                                    DeviceName = strDeviceName,
                                    StatusCode = 1,
                                    StatusMessage = txt
                                });
                            }
                            else
                            {
                                // No cleanup runs here: slots filled by the failed attempt stay in
                                // place until the next attempt overwrites them.
                                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                                {
                                    OperationCode = 1,
                                    DeviceName = strDeviceName,
                                    StatusCode = 0,
                                    StatusMessage = "找到设备但是未停止搜索"
                                });
                            }
                        }

                    }

                }
            }
            catch
            {
            }

        }
        /// <summary>
        /// 设备移除
        /// </summary>
        /// <param name="args"></param>
        public void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            try
            {
                // Only reports the removal; no device state is cleared.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "设备移除",
                });
            }
            catch
            {
            }
        }
        public void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            try
            {
                // StatusCode 17 sets updates apart from the other watcher messages, which all use
                // 0.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 17,
                    StatusMessage = "设备更新"
                });
            }
            catch
            {
            }

        }
        /// <summary>
        /// 搜索停止后回调
        /// </summary>
        /// <param name="args"></param>
        public void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
            try
            {
                // Raised when the watcher stops, including after StopBleDeviceWatcher on a
                // successful match.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "设备搜索停止"
                });
            }
            catch
            {
            }
        }

        //设备查询完毕
        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e)
        {
            try
            {
                // Raised when the first pass of enumeration is done. The watcher keeps running and
                // can still raise Added afterwards.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "设备搜索完毕"
                });

            }
            catch
            {
            }
        }

        /// <summary>
        /// ble被链接状态改变回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void ble_Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {

            // Only the two states shown map to events, with StatusCode 2 for disconnected and 3
            // for connected. DeviceName comes from the sender, not from the configured name list.
            switch (sender.ConnectionStatus)
            {
                case BluetoothConnectionStatus.Disconnected:
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = sender.Name,
                        StatusCode = 2,
                        StatusMessage = "BLE change 设备已断开连接"
                    });
                    break;
                case BluetoothConnectionStatus.Connected:
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = sender.Name,
                        StatusCode = 3,
                        StatusMessage = "BLE change 设备已连接"
                    });
                    break;
            }

        }
        /// <summary>
        /// 开始监测设备信息
        /// </summary>
        public void StartBleDeviceWatcher()
        {

            // These extra properties are requested along with each result, though the shown
            // handlers read only Name and Id.
            string[] requestedProperties = { "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.Bluetooth.Le.IsConnectable" };

            // The selector asks only for LE devices that Windows reports as already connected, so
            // a device must be connected at system level before it can be found and matched.
            DeviceWatcher =
                DeviceInformation.CreateWatcher(
                    BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected),
                    requestedProperties,
                    DeviceInformationKind.AssociationEndpoint);

            //设备搜寻设待备
            DeviceWatcher.Added += DeviceWatcher_Added;
            //搜索到设备更新了
            DeviceWatcher.Updated += DeviceWatcher_Updated;
            //设备移除
            DeviceWatcher.Removed += DeviceWatcher_Removed;
            // Every handler is attached before Start so no event from the first enumeration pass
            // is missed.
            DeviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            DeviceWatcher.Stopped += DeviceWatcher_Stopped;


            //监视在制定的蓝牙连接的设备
            DeviceWatcher.Start();


        }
        /// <summary>
        /// 停止监测设备信息
        /// </summary>
        public void StopBleDeviceWatcher()
        {
            // StartBleDeviceWatcher must have run first, since DeviceWatcher is null until then.
            DeviceWatcher.Stop();
        }

        /// <summary>
        /// 获取构建的特征
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetCharacteristicOperations()
        {
            // Reads the current slot's property flags into the capability slots and decides
            // whether the slot can be used.
            bool result = false;
            try
            {
                //获取描述符
                GattDescriptorsResult GattDescriptorsRes = await ble_Characteristic[CurID].GetDescriptorsAsync(BluetoothCacheMode.Uncached);
                // A failed descriptor fetch is only reported; the checks below still run on the
                // property flags.
                if (GattDescriptorsRes.Status != GattCommunicationStatus.Success)
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "获取描述符失败"
                    });
                }
                // Cleared first so that a characteristic with zero or several presentation formats
                // leaves null rather than the previous slot's format.
                presentationFormat = null;
                if (ble_Characteristic[CurID].PresentationFormats.Count == 1)
                {
                    presentationFormat = ble_Characteristic[CurID].PresentationFormats[0];
                }
                // Read support is needed later by ReadData, which refuses a slot whose read entry
                // is null.
                if (ble_Characteristic[CurID].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read))
                {
                    gattCharacteristicRead[CurID] = ble_Characteristic[CurID];
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "支持读取"
                    });
                }
                // Either write mode qualifies. WriteBufferToSelectedCharacteristicAsync later
                // picks the mode from the same flags.
                if (ble_Characteristic[CurID].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ||
                    ble_Characteristic[CurID].CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                {
                    gattCharacteristicWrite[CurID] = ble_Characteristic[CurID];
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "支持写入"
                    });
                }
                // Recorded and reported, but the acceptance check below does not look at it.
                if (ble_Characteristic[CurID].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    gattCharacteristicIndicate[CurID] = ble_Characteristic[CurID];
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "支持Indicate"
                    });
                }
                // Notify is required for both slots by the acceptance check below.
                if (ble_Characteristic[CurID].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    gattCharacteristicNotify[CurID] = ble_Characteristic[CurID];
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "支持Notify"
                    });
                }

                //必须有写入和通知的特征
                if ((CurID == 0) && (gattCharacteristicWrite[CurID] != null) && (gattCharacteristicNotify[CurID] != null))
                {
                    //证明此设备可连接
                    result = true;
                }
                else if ((CurID == 1) && (gattCharacteristicNotify[CurID] != null))
                { //证明此设备可连接
                    result = true;
                }
                else
                {               
                    // Reached when slot 0 lacks a recorded write or notify characteristic, or slot
                    // 1 lacks notify. Example: a characteristic with Read and Notify passes as
                    // slot 1 but fails as slot 0.
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "该特征不支持任何操作或缺少操作"
                    });
                    result = false;
                }
            }
            catch (Exception ex)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "设备暂时不可达 " + ex.Message
                });
                result = false;
            }

            return result;

        }
        /// <summary>
        ///取消特征通知
        /// </summary>
        private async Task<bool> UnhookNotify()
        {
            // Read, write and notify often refer to the same characteristic object. The CCCD is
            // then cleared and the handler removed more than once, and removing it again does
            // nothing. Every slot is unhooked.
            GattCharacteristic[] characteristics = gattCharacteristicRead.Concat(gattCharacteristicWrite).Concat(gattCharacteristicNotify).ToArray();
            // A null entry is an empty slot and is skipped.
            foreach (GattCharacteristic characteristic in characteristics)
            {
                if (characteristic != null)
                {
                    // Each write is awaited in turn. An exception from one write ends the loop and
                    // passes to the caller, so later slots stay subscribed.
                    await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                    characteristic.ValueChanged -= Characteristic_ValueChanged;
                }
            }
            // True whenever no exception occurred; individual write statuses are not checked.
            return true;
        }
        /// <summary>
        /// 订阅读取特征的通知
        /// </summary>
        /// <returns></returns>
        private async Task<bool> HookNotify()
        {
            // Uses the slot chosen by CurID, so it must run right after
            // GetCharacteristicOperations for the same slot.
            GattCharacteristicProperties properties = ble_Characteristic[CurID].CharacteristicProperties;
            if (properties.HasFlag(GattCharacteristicProperties.Notify) || properties.HasFlag(GattCharacteristicProperties.Indicate))
            {
                // Starts as a failure value so that an exception during the descriptor write still
                // ends in a false result.
                GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
                GattClientCharacteristicConfigurationDescriptorValue cccdValue = GattClientCharacteristicConfigurationDescriptorValue.None;
                // When both flags are set, Indicate wins and Notify is not enabled.
                if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }

                else if (properties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    cccdValue = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                }
                try
                {

                    // The device must accept the configuration before events are wanted, so the
                    // handler is attached only after a successful write.
                    status = await ble_Characteristic[CurID].WriteClientCharacteristicConfigurationDescriptorAsync(cccdValue);
                    //// Server has been informed of clients interest.
                    if (status == GattCommunicationStatus.Success)
                    {
                        // Attached with no removal first, so each successful call adds one more
                        // subscription.
                        ble_Characteristic[CurID].ValueChanged += Characteristic_ValueChanged;
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 1,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = "成功订阅" + BLE_Info.GetCharacteristicName(ble_Characteristic[CurID]) + "特征变化的通知"
                        });

                    }
                    else
                    {
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 1,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = String.Format("未成功订阅{0}特征变化的通知: {1}", BLE_Info.GetCharacteristicName(ble_Characteristic[CurID]), status)
                        });

                    }
                }
                catch (Exception ex)
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 1,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = ex.Message
                    });
                }
                // False on a failed write or an exception, true only when the write succeeded.
                return status == GattCommunicationStatus.Success;
            }
            // A characteristic with neither Notify nor Indicate cannot be subscribed, which fails
            // the slot.
            return false;
        }
        /// <summary>
        /// 特征值改变Notify
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Stays -1 unless the sender's UUID equals one of the configured characteristic UUIDs
            // and its name is one of the two accepted names.
            int index = -1;
            //注意字符串的定义 索引非0 还是非1
            foreach (var guid in characteristicGuid)
            {
                // The index comes from the name, not from the position in characteristicGuid:
                // "65521" maps to slot 0 and "BatteryLevel" to slot 1.
                if (guid == sender.Uuid.ToString() && BLE_Info.GetCharacteristicName(sender) == "65521")
                {
                    index = 0;
                }
                else if(guid==sender.Uuid.ToString() && BLE_Info.GetCharacteristicName(sender) == "BatteryLevel")
                {
                    index = 1;
                }
            }
            // Unknown senders raise only the message in the else branch below.
            if (index!=-1)
            {
                if (ble_Characteristic[index] != null)
                {
                    // The flags are read from the stored characteristic for that slot, not from
                    // the sender, although both have the same UUID.
                    GattCharacteristicProperties properties = ble_Characteristic[index].CharacteristicProperties;
                    // Indicate only raises an event and its payload is not passed on. When both
                    // flags are set, the Notify branch below also runs.
                    if (properties.HasFlag(GattCharacteristicProperties.Indicate))
                    {
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 1,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = "收到Indicate通知"
                        });

                    }
                    if (properties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        // The payload becomes text such as "06 01 02 0A": two uppercase hex digits
                        // per byte, separated by single spaces, so byte k starts at character 3k.
                        CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] data);
                        string hexText = BitConverter.ToString(data).Replace('-', ' ');                        
                        if (index == 0)
                        {    //返回UUID为0xFFF1特征的值
                            // Only the second hex digit of the first byte is read. "05 ..." gives
                            // 5, and "15 ..." also gives 5. An empty payload makes Substring throw
                            // inside this handler.
                            int report_id = Convert.ToInt32(hexText.Substring(1, 1), 16);                            
                            int staCode = 0;
                            // Report 5 goes out on BLEStatusEvent with StatusCode 0x500. Report
                            // ids other than 5 and 6 raise no event.
                            if (report_id == 0X05)
                            {
                                staCode = 0X500; 
                                String txt = "收到Notify 65521 report_id=5的通知:" + hexText;
                                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                                {
                                    OperationCode = 1,
                                    DeviceName = strDeviceName,
                                    Data = hexText,
                                    StatusCode = staCode,
                                    StatusMessage = txt
                                });
                            }
                            else if (report_id == 0X06)
                            {
                                //眼镜状态发生变化                               
                                int offsetValue = 0X600;
                                // Character 9 starts the fourth byte, so the payload needs at
                                // least four bytes. Example: "06 01 02 0A" gives 0x0A, which is
                                // 10.
                                int sub_reportid = Convert.ToInt32(hexText.Substring(9, 2), 16); //获取子报文表示符
                                // Example: sub-report 10 gives 0x600 + 10 = 0x60A, which is 1546.
                                // A caller can split the value into the report id and the
                                // sub-report.
                                staCode = offsetValue + sub_reportid;
                                String txt = "收到Notify 65521 report_id=6的通知:" + hexText;
                                // Report 6 uses the separate message event, so listeners on
                                // BLEStatusEvent alone never see it.
                                BLEMessageEvent?.Invoke(publishStr, new BLEDevice()
                                {
                                    OperationCode = 1,
                                    DeviceName = strDeviceName,
                                    Data = hexText,
                                    StatusCode = staCode,
                                    StatusMessage = txt
                                });
                            }
                        }
                        else if(index==1)
                        {//返回UUID为0x2A19特征的值
                            // Battery notifications carry their raw hex text in Data with
                            // StatusCode 0x10; the level is not converted to a number here.
                            string txt = "收到Notify BatteryLevel通知:"+hexText;
                            BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                            {
                                OperationCode = 1,
                                DeviceName = strDeviceName,
                                Data = hexText,
                                StatusCode = 0X10,
                                StatusMessage = txt
                            });
                        }
                    }
                }
            }
            else
            {
                // Sent with no Data, for a sender the mapping above did not recognize.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 1,
                    DeviceName = strDeviceName,                       
                    StatusCode = 0,
                    StatusMessage = "收到未知特征的通知"
                });
            }
        }      
        /// <summary>
        /// 关闭BLE连接
        /// </summary>
        /// <returns></returns>
        public bool CloseBLE()
        {
            // Close runs on the thread pool and is blocked on, in the same pattern as the matching
            // methods.
            Task<bool> result = Task.Run(() => Close());
            result.Wait();
            return result.Result;
        }
        /// <summary>
        /// 关闭BLE连接
        /// </summary>
        /// <returns></returns>
        private async Task<bool> Close()
        {
            // Any failure, including a null ble_Device before a match, is swallowed and reported
            // only as false.
            try
            {

                // Unsubscribing comes before Dispose because the descriptor writes need the device
                // to still be usable.
                UnhookNotify().Wait();//取消通知
                // After this ble_Device is disposed but not set to null, so a new match has to
                // replace it before the device can be used again.
                ble_Device.Dispose();//防止设备锁死
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 读取蓝牙数据
        /// </summary>
        /// <returns></returns>
        public string ReadBLE()
        {
            try
            {
                // Reads slot 0 only. The battery slot has no public read path here.
                Task<string> result = Task.Run(() => ReadData(0));
                result.Wait();
                return result.Result;
            }
            catch (Exception e)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 3,
                    DeviceName = strDeviceName,                    
                    StatusCode = 0,
                    StatusMessage = "读取数据失败: "+ e.Message
                });
                // An empty string is returned for failures, but also for successful reads that are
                // not shown as hex, as in ReadData.
                return "";
            }
        }
        /// <summary>
        /// 读取数据格式
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private async Task<string> ReadData(int x)
        {
            // Stays empty unless the read succeeds and the format step reports "HEX".
            string temp = "";//temp 读取数据
            // The read slot is filled only when the characteristic has the Read flag, so a slot
            // without it always gives "" with this event.
            if (gattCharacteristicRead[x] == null)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 3,
                    DeviceName = strDeviceName,                      
                    StatusCode = 0,
                    StatusMessage = "未找到可读取的特征"
                });
                return "";
            }
            if (ble_Characteristic == null)
            {
                return "";
            }
            // The read goes to ble_Characteristic[x], the same object GetCharacteristicOperations
            // stored in the read slot, and bypasses the cache.
            GattReadResult characteristicResult = await ble_Characteristic[x].ReadValueAsync(BluetoothCacheMode.Uncached);
            if (characteristicResult.Status == GattCommunicationStatus.Success)
            {
                ble_result = characteristicResult.Value;
                // presentationFormat comes from whichever slot GetCharacteristicOperations handled
                // last, not necessarily slot x. The string it outputs decides whether the value is
                // returned below.
                BLE_Info.FormatValueByPresentation(characteristicResult.Value, presentationFormat, out String txt);
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 3,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "数据类型读取成功"
                });
                // Any other format string leaves temp empty, so the method returns "" even though
                // the read succeeded.
                if (txt == "HEX")
                {
                    try
                    {
                        // BitConverter是一个确定任何基础硬件的体系结构的字节顺序的二进制转换器，   
                        // 其可将一个基本数据类型与其他基本数据类型的也是一个字节数组的字节顺序相互转换，这在处理蓝牙数据时非常有用。
                        CryptographicBuffer.CopyToByteArray(ble_result, out byte[] data);
                        // Example: bytes 0x01 and 0xAB become "01 AB".
                        temp = BitConverter.ToString(data, 0).Replace("-", " ").ToUpper();
                    }
                    catch
                    {
                        temp = "";
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 3,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = "数据为空"
                        });
                    }
                }
            }
            else
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 3,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "读操作失败，系统错误： " + characteristicResult.Status.ToString()
                });                    
                return "";
            }
            // Holds the hex text from a successful read, or "" when the value was not formatted as
            // hex.
            return temp;

        }

        /// <summary>
        /// 写数据
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool WriteBLE(string str)
        {
            try
            {
                // Writes go to slot 0 only. Any exception, including a wrapped one from Wait,
                // gives false with no event.
                Task<bool> writeResult = Task.Run(() => WriteData(str, 0));
                writeResult.Wait();
                return writeResult.Result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 以字符串的数据格式写入
        /// </summary>
        /// <param name="txt"></param>
        /// <param name="x"></param>
        private async Task<bool> WriteData(string txt, int x)
        {
            //写入数据
            try
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 4,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "正在写入数据"
                });

                // Input is hex text such as "01 a2 FF", which becomes the bytes 0x01, 0xA2 and
                // 0xFF.
                byte[] array;
                // Null or empty text is refused. Text made only of spaces passes this check,
                // becomes empty below, and is written as a zero-length buffer.
                if (!string.IsNullOrEmpty(txt))
                {
                    bool flag = false;

                    try
                    {
                        // Only spaces are removed. Other separators such as dashes or tabs make
                        // the parse fail.
                        txt = txt.Replace(" ", "");//除去空格
                        // With an odd length, for example "ABC", the array holds one byte and the
                        // last Substring(2, 2) throws, so the catch below returns false.
                        array = new byte[txt.Length / 2];
                        for (int i = 0; i < txt.Length; i += 2)
                        {
                            // Each pair is read in base 16 in either case. A non-hex pair throws
                            // FormatException, which ends in the catch below.
                            array[i / 2] = Convert.ToByte(txt.Substring(i, 2), 16); //使用参数toBase指定的基,sstring转换byte16进制
                        }
                        flag = await WriteBufferToSelectedCharacteristicAsync(array.AsBuffer(), x);
                    }
                    catch
                    {
                        BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                        {
                            OperationCode = 4,
                            DeviceName = strDeviceName,
                            StatusCode = 0,
                            StatusMessage = "写入失败"
                        });
                        return false;
                    }
                    return flag;
                }
                else
                {
                    // Reported with the same message text as an empty read in ReadData, but with
                    // OperationCode 4.
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 4,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "数据为空"
                    });
                    return false;

                }


            }
            catch
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 4,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "写入失败"
                });
                return false;
            }
        }
        /// <summary>
        /// HRESULTs matched against Exception.HResult in catch filters. The unchecked cast is
        /// needed because these values are above int.MaxValue and become negative ints.
        /// </summary>
        private readonly int E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED = unchecked((int)0x80650003);
        private readonly int E_BLUETOOTH_ATT_INVALID_PDU = unchecked((int)0x80650004);
        private readonly int E_ACCESSDENIED = unchecked((int)0x80070005);
        private readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710df); // HRESULT_FROM_WIN32(ERROR_DEVICE_NOT_AVAILABLE)


        /// <summary>
        /// 将缓冲区的数据写入选中的特征
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="x"></param>
        private async Task<bool> WriteBufferToSelectedCharacteristicAsync(IBuffer buffer, int x)
        {
            try
            {
                // The write slot is filled only for characteristics with Write or
                // WriteWithoutResponse, so a slot without either returns false with no event.
                if (gattCharacteristicWrite[x] == null)
                {
                    return false;
                }
                GattWriteResult result;
                // With-response is preferred when it is supported. Otherwise the characteristic
                // was kept only for WriteWithoutResponse, as GetCharacteristicOperations requires
                // one of the two.
                if (gattCharacteristicWrite[x].CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                {
                    result = await gattCharacteristicWrite[x].WriteValueWithResultAsync(buffer, GattWriteOption.WriteWithResponse);
                }
                else
                {
                    result = await gattCharacteristicWrite[x].WriteValueWithResultAsync(buffer, GattWriteOption.WriteWithoutResponse);
                }
                // Any non-success status, such as Unreachable or ProtocolError, is reported with
                // its name and gives false.
                if (result.Status == GattCommunicationStatus.Success)
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 4,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = "写入成功"
                    });
                    return true;
                }
                else
                {
                    BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                    {
                        OperationCode = 4,
                        DeviceName = strDeviceName,
                        StatusCode = 0,
                        StatusMessage = String.Format("写入失败: {0}", result.Status)
                    });
                    return false;
                }
            }
            catch (Exception ex) when (ex.HResult == E_BLUETOOTH_ATT_INVALID_PDU)
            {
                // Only the three HRESULTs named in these filters are handled here. Other
                // exceptions reach the catch in WriteData, which reports a generic write failure.
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 4,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "系统错误 " + ex.Message
                });
                return false;
            }
            catch (Exception ex) when (ex.HResult == E_BLUETOOTH_ATT_WRITE_NOT_PERMITTED || ex.HResult == E_ACCESSDENIED)
            {
                BLEStatusEvent?.Invoke(publishStr, new BLEDevice()
                {
                    OperationCode = 4,
                    DeviceName = strDeviceName,
                    StatusCode = 0,
                    StatusMessage = "系统错误 " + ex.Message
                });
                return false;
            }
        }
    }
}
