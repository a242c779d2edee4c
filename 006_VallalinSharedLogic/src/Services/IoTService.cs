/*
 * Keeps IoT device types and devices in memory only, in two concurrent dictionaries keyed by id,
 * so the data lives as long as the instance and starts from the same stub set each time. Create
 * methods take ids from a counter for each collection under a lock. Reads, updates and deletes go
 * straight to the dictionaries without locking. The constructor seeds four device types and one
 * device.
 */
using System.Collections.Concurrent;
using Vallalin.Common.ApiModels.IoT;

namespace Vallalin.SharedLogic.Services;

public class IoTService
{
    #region Fields

    /// <summary>
    /// These are the last ids issued. They start at 0, so the first item created gets 1, and ids
    /// are not reused after deletes.
    /// </summary>
    private int _deviceId;
    private int _deviceTypeId;

    private readonly object _deviceTypeSyncRoot = new();
    private readonly object _deviceSyncRoot = new();

    private readonly ConcurrentDictionary<int, IoTDeviceTypeModel> _deviceTypes;
    private readonly ConcurrentDictionary<int, IoTDeviceModel> _devices;

    #endregion

    #region Constructors

    public IoTService()
    {
        _deviceTypes = new ConcurrentDictionary<int, IoTDeviceTypeModel>();
        _devices = new ConcurrentDictionary<int, IoTDeviceModel>();

        AddDefaultStubs();
    }

    #endregion

    #region IoT Device Type services

    public IEnumerable<IoTDeviceTypeModel> GetAllDeviceTypes()
    {
        return _deviceTypes.Values.ToList();
    }

    public IoTDeviceTypeModel? GetDeviceType(int deviceTypeId)
    {
        _deviceTypes.TryGetValue(deviceTypeId, out var deviceType);

        return deviceType;
    }

    /// <summary>
    /// The passed model's Id is overwritten. Incrementing and adding under one lock stops two
    /// concurrent creates from getting the same id.
    /// </summary>
    public IoTDeviceTypeModel CreateDeviceType(IoTDeviceTypeModel deviceType)
    {
        lock (_deviceTypeSyncRoot)
        {
            _deviceTypeId++;
            deviceType.Id = _deviceTypeId;

            _deviceTypes.TryAdd(deviceType.Id, deviceType);

            return deviceType;
        }
    }

    public IoTDeviceTypeModel? UpdateDeviceType(IoTDeviceTypeModel deviceType)
    {
        IoTDeviceTypeModel? result = null;

        if (_deviceTypes.TryGetValue(deviceType.Id, out var existing))
        {
            // TryUpdate replaces the value only if the stored one is still the one just read; if
            // another thread changed or removed it in between, null is returned, as for an unknown
            // id.
            if (_deviceTypes.TryUpdate(deviceType.Id, deviceType, existing))
            {
                result = deviceType;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the removed type, or null if the id was absent; devices whose DeviceTypeId points at
    /// it are not touched.
    /// </summary>
    public IoTDeviceTypeModel? DeleteDeviceType(int deviceTypeId)
    {
        _deviceTypes.TryRemove(deviceTypeId, out var deleted);

        return deleted;
    }

    #endregion

    #region IoT Device services

    /// <summary>
    /// Returns a snapshot list, so later changes to the dictionary do not alter it.
    /// </summary>
    public IEnumerable<IoTDeviceModel> GetAllDevices()
    {
        return _devices.Values.ToList();
    }

    public IoTDeviceModel? GetDevice(int deviceId)
    {
        _devices.TryGetValue(deviceId, out var device);

        return device;
    }

    public IoTDeviceModel CreateDevice(IoTDeviceModel device)
    {
        lock (_deviceSyncRoot)
        {
            _deviceId++;
            device.Id = _deviceId;

            _devices.TryAdd(device.Id, device);

            return device;
        }
    }

    public IoTDeviceModel? UpdateDevice(IoTDeviceModel device)
    {
        IoTDeviceModel? result = null;

        if (_devices.TryGetValue(device.Id, out var existing))
        {
            // The same compare-and-replace as for device types: if the stored device changed since
            // it was read, the update is skipped and null returned.
            if (_devices.TryUpdate(device.Id, device, existing))
            {
                result = device;
            }
        }

        return result;
    }

    public IoTDeviceModel? DeleteDevice(int deviceId)
    {
        _devices.TryRemove(deviceId, out var deleted);

        return deleted;
    }

    #endregion

    #region Default stub data

    /// <summary>
    /// Types must be seeded before devices, because the stub device refers to DeviceTypeId 1.
    /// </summary>
    private void AddDefaultStubs()
    {
        AddDefaultDeviceTypeStubs();
        AddDefaultDeviceStubs();
    }

    private void AddDefaultDeviceTypeStubs()
    {
        var deviceTypeThermometer = new IoTDeviceTypeModel
        {
            Code = "Термометр",
            Description = "Термометр электронный"
        };

        var deviceTypeBarometer = new IoTDeviceTypeModel
        {
            Code = "Барометр",
            Description = "Барометр электронный"
        };

        var deviceTypeWeatherStation = new IoTDeviceTypeModel
        {
            Code = "Метеостанция",
            Description = "Метеостанция"
        };

        var deviceTypeCommon = new IoTDeviceTypeModel
        {
            Code = "Прочее",
            Description = "IoT устройство общего назначения"
        };

        // Creation order fixes the ids: the first type gets 1 and the following ones 2, 3 and 4.
        CreateDeviceType(deviceTypeThermometer);
        CreateDeviceType(deviceTypeBarometer);
        CreateDeviceType(deviceTypeWeatherStation);
        CreateDeviceType(deviceTypeCommon);
    }

    private void AddDefaultDeviceStubs()
    {
        var thermometer = new IoTDeviceModel
        {
            Identifier = "123423231244",
            DeviceTypeId = 1,
            Status = IoTDeviceStatus.Ok,
            Latitude = 33.42342,
            Longitude = 54.34423,
            Protocol = IoTDeviceProtocol.MQTT,
            Connection = "{\"ip\":192.168.8.100, \"port\":3453, \"topic\":\"/df/hu3829cb3\"}",
            Description = "Умный термометр"
        };

        CreateDevice(thermometer);
    }

    #endregion
}
