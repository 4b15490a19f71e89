/*
 * Holds the identity of a Modbus device (slave address, address string, firmware version, images,
 * extra info) and a set of device services keyed by name, and gives subclasses shared helpers that
 * read and write parameters and attributes through a ModbusMaster. Each helper walks its items in
 * order and hands the transfer to the item's CommunicationParameters, cast to the matching Modbus
 * communication type. It then sorts the items into succeeded and failed lists and builds a
 * ReadWriteResult from them. An InvalidOperationException or IOException stops the loop and fails
 * every item not yet done, while a timeout or other error fails only the current item and the loop
 * goes on. The IDeviceCommunication operations are abstract; equality and hashing rest on the
 * identity strings.
 */
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.ProjectClasses;
using Modbus.Device;
using Jalmenex.Common.ModbusConfigurations.Communications;
using Jalmenex.Common.Tools.Logging;
using Jalmenex.Configurer.Localization.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TaskEx = System.Threading.Tasks.Task;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;

namespace CommonFileConfigurationCommunication.Communications
{
  /// <summary>
  /// Устройство
  /// </summary>
  [DataContract]
  public abstract class DeviceModbusCommunication : IDeviceCommunication

  {
    #region Поля

    /// <summary>
    /// Доступные сервисы устройства
    /// </summary>
    [DataMember]
    private Dictionary<string, IDeviceService> _availableServices;

    #endregion

    #region Свойства

    /// <summary>
    /// Modbus адрес устройства
    /// </summary>
    [DataMember]
    public byte ModbusAddress { get; private set; }

    /// <summary>
    /// Modbus
    /// </summary>
    public String ProtocolName
    {
      // Computed from the localized resources on every get and not marked as a DataMember, so it
      // is not stored with the device.
      get { return Jalmenex.Configurer.Localization.Properties.Resources.ModbusRtu; }
    }

    /// <summary>
    /// Адрес устройства
    /// </summary>
    [DataMember]
    public String Address { get; private set; }

    /// <summary>
    /// Версия прошивки устройства
    /// </summary>
    [DataMember]
    public String Version { get; private set; }

    /// <summary>
    /// Хэш идентификации устройства
    /// </summary>
    public String IdentityHash { get; protected set; }

    /// <summary>
    /// Takes part in Equals but not in GetHashCode.
    /// </summary>
    [DataMember]
    public String AdditionalInfo { get; private set; }

    /// <summary>
    /// Текущее устройство
    /// </summary>
    [DataMember]
    public Device CurrentDevice { get; set; }

    /// <summary>
    /// Supplied at construction and serialized with the device; the same kind of image as
    /// OfflineImage.
    /// </summary>
    [DataMember]
    public Bitmap OnlineImage { get; private set; }

    [DataMember]
    public Bitmap OfflineImage { get; private set; }
    
    #endregion

    #region Методы

    /// <summary>
    /// Чтение параметров из устройства
    /// </summary>
    protected async Task<ReadWriteResult> UpdateModbusParameters(ModbusMaster master, byte slaveAddress, IEnumerable<Parameter> parameters)
    {
      // Method name passed to every log entry written by this method.
      var method = "UpdateModbusParameters";
      // Logs under the base type, whereas the write helpers use GetType() and so log under the
      // concrete subclass.
      var type = typeof(DeviceModbusCommunication);
      var sucessful = new List<Parameter>();
      var failed = new List<Parameter>();
      // Holds parameters whose read succeeded but whose value UpdateValueFromDevice rejected as
      // out of range; these are neither successful nor failed.
      var failedOutOfRange = new List<Parameter>();
      // Materialized once, so the Except chains in the disconnect handlers run over the same items
      // as the loop and do not enumerate a lazy source a second time.
      IList<Parameter> enumerableParams = parameters as IList<Parameter> ?? parameters.ToList();
      string message = string.Empty;
      foreach (var parameter in enumerableParams)
      {
        // A direct cast outside the try: a parameter whose CommunicationParameters is not a
        // ModbusParameterCommunication throws out of the whole method instead of being counted as
        // failed.
        var parameterCom = (ModbusParameterCommunication)parameter.CommunicationParameters;
        try
        {
          Object readedData = await parameterCom.ReadData(master, slaveAddress, parameter.Value);

          // Stores the read value in the parameter and reports whether it was accepted; only the
          // OutOfRange outcome is treated specially.
          var upResult = parameter.UpdateValueFromDevice(readedData);
          if (upResult == ParameterUpdateResult.OutOfRange)
          {
            JalmenexLogging.LogErrorMessage(type, method, parameter.Name, Resources.ReadParamsOutOfRangeError, parameterCom.ToString());
            failedOutOfRange.Add(parameter);
            message = Resources.ReadParamsOutOfRangeError;
            // Skips adding the parameter to sucessful and moves on to the next parameter, so one
            // bad value does not stop the read.
            continue;
          }

          sucessful.Add(parameter);

        }
        catch (InvalidOperationException ex)
        {
          JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
          // Fails the current parameter and every one not yet processed. Example: with five
          // parameters where the first two succeed and the third throws, the list gets the third,
          // fourth and fifth. Except also removes duplicates and compares by Parameter equality.
          failed.AddRange(enumerableParams.Except(sucessful).Except(failed).Except(failedOutOfRange).ToList());
          message = string.Format(Resources.ReadParamsDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
          break; // Прочесть через раз - смысла нет
        }
        catch (IOException ex)
        {
          JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
          failed.AddRange(enumerableParams.Except(sucessful).Except(failed).Except(failedOutOfRange).ToList());
          message = string.Format(Resources.ReadParamsDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
          break; // Прочесть через раз - смысла нет
        }
        catch (TimeoutException ex)
        {
          JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
          // Only this parameter fails and the loop continues; each later timeout overwrites the
          // message with the timeout text.
          failed.Add(parameter);
          message = string.Format(Resources.ReadParamsTimeoutError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
        }
        catch (Exception e)
        {
          JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
          failed.Add(parameter);
          // An earlier timeout, out-of-range or disconnect message is kept; the generic message is
          // used only if nothing more specific was set.
          if (string.IsNullOrWhiteSpace(message))
          {
            message = string.Format(Resources.ReadUnknownError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessageLowecase);
          }
        }
      }
      // When everything was read and accepted, the single-list constructor builds the result.
      if (!failed.Any() && !failedOutOfRange.Any())
        return new ReadWriteResult(sucessful);

      // Out-of-range values pick the overload that carries their list. Example: three read plus
      // one out of range gives Partial; none read plus one out of range gives Fail. Without
      // out-of-range items, the status is Partial if anything succeeded and Fail otherwise.
      if (failedOutOfRange.Any() && sucessful.Any())
      {
        return new ReadWriteResult(sucessful, failed, failedOutOfRange, ReadWriteStatus.Partial, message);
      }
      else if (failedOutOfRange.Any())
      {
        return new ReadWriteResult(sucessful, failed, failedOutOfRange, ReadWriteStatus.Fail, message);
      }
      else
        return sucessful.Any() ? new ReadWriteResult(sucessful, failed, ReadWriteStatus.Partial, message) : new ReadWriteResult(sucessful, failed, ReadWriteStatus.Fail, message);
    }


    /// <summary>
    /// Запись параметров в устройство
    /// </summary>
    protected async Task<ReadWriteResult> WriteModbusParameters(ModbusMaster master, byte slaveAddress, IEnumerable<Parameter> parameters)
    {
      var method = "WriteModbusParameters";
      var type = GetType();
      var sw = new Stopwatch();
      // Timing and the start/finish log entries wrap the whole write; the finally block logs the
      // finish and the elapsed time on every exit, including an exception.
      sw.Start();
      JalmenexLogging.LogMethodStartingFinished(type, method, "", true, "");
      var sucessful = new List<Parameter>();
      var failed = new List<Parameter>();
      string message = string.Empty;
      try
      {
        var parametersList = parameters.ToList();
        foreach (var parameter in parametersList)
        {
          // A cast failure here escapes the inner try and leaves the method, after the finally
          // block has logged.
          var parameterCom = (ModbusParameterCommunication)parameter.CommunicationParameters;
          try
          {
            await parameterCom.WriteData(master, slaveAddress, parameter.Value);
            // The changed flag is cleared only after WriteData completes without throwing, so
            // failed parameters stay marked for a later write.
            parameter.IsChanged = false;
            sucessful.Add(parameter);
          }
          catch (InvalidOperationException ex)
          {
            JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
            // The current parameter never reached sucessful, so Except includes it together with
            // all the remaining ones; Union keeps parameters that earlier timeouts already failed
            // from appearing twice.
            failed = failed.Union(parametersList.Except(sucessful)).ToList();
            message = string.Format(Resources.WriteParamsDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
            break; // Делать запись через раз - смысла нет
          }
          catch (IOException ex)
          {
            JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
            failed = failed.Union(parametersList.Except(sucessful)).ToList();
            message = string.Format(Resources.WriteParamsDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
            break; // Делать запись через раз - смысла нет
          }
          catch (TimeoutException ex)
          {
            JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
            failed.Add(parameter);
            message = string.Format(Resources.WriteParamsTimeoutError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
          }
          catch (Exception e)
          {
            JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
            failed.Add(parameter);
            if (string.IsNullOrWhiteSpace(message))
            {
              message = string.Format(Resources.WriteUnknownError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
            }
          }
        }
        // Unlike the parameter read, writes have no out-of-range category: the outcome is all
        // written, Partial or Fail.
        if (!failed.Any())
          return new ReadWriteResult(sucessful);

        return sucessful.Any() ? new ReadWriteResult(sucessful, failed, ReadWriteStatus.Partial, message) : new ReadWriteResult(sucessful, failed, ReadWriteStatus.Fail, message);
      }
      finally
      {
        JalmenexLogging.LogMethodStartingFinished(type, method, "", false, "");
        sw.Stop();
        JalmenexLogging.LogElapsedTime(type, method, sw.Elapsed);
      }
    }

    /// <summary>
    /// Чтение значений параметров
    /// </summary>
    protected async Task<Dictionary<Parameter, object>> ReadModbusParametersValues(ModbusMaster master, byte slaveAddress, IEnumerable<Parameter> parameters)
    {
      // Keyed by Parameter, so a parameter listed twice keeps only its last read value.
      var result = new Dictionary<Parameter, object>();
      foreach (var parameter in parameters)
      {
        try
        {
          // A soft cast: a non-Modbus parameter yields null, and the resulting exception from the
          // read call is caught below, so that parameter is simply absent from the result.
          var parameterCom = (parameter.CommunicationParameters as ModbusParameterCommunication);
          Object readedData = await parameterCom.ReadData(master, slaveAddress, parameter.Value);
          // Null reads are left out of the result as well.
          if (readedData != null)
            result[parameter] = readedData;
        }
        catch (Exception e)
        {
          // Every failure is only logged; the caller learns about it only because the key is
          // missing. The name falls back to an empty string when FullName is null.
          JalmenexLogging.LogErrorException(typeof(DeviceModbusCommunication), "ReadModbusParametersValues", parameter.FullName ?? "", e, "");
        }
      }

      // Holds just the values that were read; no device errors are reported, and nothing is
      // applied to the parameters.
      return result;
    }

    /// <summary>
    /// Чтение атрибутов из устройства
    /// </summary>
    protected async Task<ReadWriteResult> UpdateModbusAttributes(ModbusMaster master, byte slaveAddress, IEnumerable<Attribute> attributes)
    {
      var method = "UpdateModbusAttributes";
      var type = typeof(DeviceModbusCommunication);
      var sucessful = new List<Attribute>();
      var failed = new List<Attribute>();
      // Materialized once for the same reason as in the parameter read.
      IList<Attribute> enumerableAttributes = attributes as IList<Attribute> ?? attributes.ToList();
      string message = string.Empty;
      foreach (var attribute in enumerableAttributes)
      {
        var attributeCom = (ModbusAttributeCommunication)attribute.CommunicationParameters;
        try
        {
          Object readedData = await attributeCom.ReadData(master, slaveAddress, attribute.Value);
          // The outcome of UpdateValueFromDevice is not examined, so an attribute counts as
          // successful whenever the read returns.
          attribute.UpdateValueFromDevice(readedData);
          sucessful.Add(attribute);
        }
        catch (InvalidOperationException ex)
        {
          JalmenexLogging.LogErrorException(type, method, attribute.Name, ex, attributeCom.ToString());
          // Fails the current attribute and every one not yet processed, then stops reading.
          failed.AddRange(enumerableAttributes.Except(sucessful).Except(failed).ToList());
          message = string.Format(Resources.ReadAttributesDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
          break; // Прочесть через раз - смысла нет
        }
        catch (IOException ex)
        {
          JalmenexLogging.LogErrorException(type, method, attribute.Name, ex, attributeCom.ToString());
          failed.AddRange(enumerableAttributes.Except(sucessful).Except(failed).ToList());
          message = string.Format(Resources.ReadAttributesDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
          break; // Прочесть через раз - смысла нет
        }
        catch (TimeoutException ex)
        {
          JalmenexLogging.LogErrorException(type, method, attribute.Name, ex, attributeCom.ToString());
          failed.Add(attribute);
          message = string.Format(Resources.ReadParamsTimeoutError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
        }
        catch (Exception e)
        {
          JalmenexLogging.LogErrorException(type, method, attribute.Name, e, attributeCom.ToString());
          failed.Add(attribute);          
          // Keeps any earlier, more specific message in place of the generic one.
          if (string.IsNullOrWhiteSpace(message))
          {
            message = string.Format(Resources.ReadAttributesUnknownError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessageLowecase);
          }
        }
      }
      if (!failed.Any())
        return new ReadWriteResult(sucessful);

      return sucessful.Any() ? new ReadWriteResult(sucessful, failed, ReadWriteStatus.Partial, message) : new ReadWriteResult(sucessful, failed, ReadWriteStatus.Fail, message);
    }


    /// <summary>
    /// Mirrors WriteModbusParameters for attributes: timed and logged on every exit, it clears
    /// IsChanged only on success and stops at the first disconnect-type error.
    /// </summary>
    protected async Task<ReadWriteResult> WriteModbusAttributes(ModbusMaster master, byte slaveAddress, IEnumerable<Attribute> attributes)
    {
      var method = "WriteModbusAttributes";
      var type = GetType();
      var sw = new Stopwatch();
      sw.Start();
      JalmenexLogging.LogMethodStartingFinished(type, method, "", true, "");
      var sucessful = new List<Attribute>();
      var failed = new List<Attribute>();
      string message = string.Empty;
      try
      {
        var attributesList = attributes.ToList();
        foreach (var attribute in attributesList)
        {
          var attributeCom = (ModbusAttributeCommunication)attribute.CommunicationParameters;
          try
          {
            await attributeCom.WriteData(master, slaveAddress, attribute.Value);
            attribute.IsChanged = false;
            sucessful.Add(attribute);
          }
          catch (InvalidOperationException ex)
          {
            JalmenexLogging.LogErrorException(type, method, attribute.Name, ex, attributeCom.ToString());
            // The current attribute and all later ones are failed; Union keeps attributes failed
            // earlier from being listed twice.
            failed = failed.Union(attributesList.Except(sucessful)).ToList();
            message = string.Format(Resources.WriteAttributesDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
            break; // Делать запись через раз - смысла нет
          }
          catch (IOException ex)
          {
            JalmenexLogging.LogErrorException(type, method, attribute.Name, ex, attributeCom.ToString());
            failed = failed.Union(attributesList.Except(sucessful)).ToList();
            message = string.Format(Resources.WriteAttributesDisconnectError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
            break; // Делать запись через раз - смысла нет
          }
          catch (TimeoutException)
          {
            // Timeouts and other errors here are recorded in failed and the message, with no log
            // entry.
            failed.Add(attribute);
            message = string.Format(Resources.WriteAttributesTimeoutError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
          }
          catch (Exception)
          {
            failed.Add(attribute);
            if (string.IsNullOrWhiteSpace(message))
            {
              message = string.Format(Resources.WriteAttributesUnknownError, Jalmenex.Configurer.Brand.Properties.Resources.AppTitleMessage);
            }
          }
        }
        if (!failed.Any())
          return new ReadWriteResult(sucessful);

        return sucessful.Any() ? new ReadWriteResult(sucessful, failed, ReadWriteStatus.Partial, message) : new ReadWriteResult(sucessful, failed, ReadWriteStatus.Fail, message);
      }
      finally
      {
        JalmenexLogging.LogMethodStartingFinished(type, method, "", false, "");
        sw.Stop();
        JalmenexLogging.LogElapsedTime(type, method, sw.Elapsed);
      }
    }

    /// <summary>
    /// Чтение значений Attributes
    /// </summary>
    protected async Task<Dictionary<Attribute, object>> ReadModbusAttributesValues(ModbusMaster master, byte slaveAddress, IEnumerable<Attribute> attributes)
    {
      // Keyed by Attribute; a repeated attribute keeps its last value.
      var result = new Dictionary<Attribute, object>();
      foreach (var attribute in attributes)
      {
        try
        {
          // A non-Modbus attribute leads to a caught exception, so its key is simply absent.
          var attributeCom = (attribute.CommunicationParameters as ModbusAttributeCommunication);
          Object readedData = await attributeCom.ReadData(master, slaveAddress, attribute.Value);
          if (readedData != null)
            result[attribute] = readedData;
        }
        catch (Exception e)
        {
          // Logs the attribute's Name, whereas the parameter version logs FullName.
          JalmenexLogging.LogErrorException(typeof(DeviceModbusCommunication), "ReadModbusAttributesValues", attribute.Name ?? "", e, "");
        }
      }

      return result;
    }
    #endregion

    #region Конструкторы

    /// <summary>
    /// Only the derived classes can construct a device. The services are copied into a new
    /// dictionary, so later changes to the caller's collection do not reach this device; a null
    /// services argument makes ToDictionary throw.
    /// </summary>
    protected DeviceModbusCommunication(string address, byte modbusAddress, string version, Bitmap onlineImage, Bitmap offlineImage, string additionalInfo,
      IReadOnlyDictionary<String, IDeviceService> services)
    {
      ModbusAddress = modbusAddress;
      Address = address;
      Version = version;
      OnlineImage = onlineImage;
      OfflineImage = offlineImage;
      AdditionalInfo = additionalInfo;
      _availableServices = services.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }
    #endregion

    #region Реализация интерфейсов

    /// <summary>
    /// Everything IDeviceCommunication requires is left to subclasses; the protected helpers take
    /// the master and slave address as arguments, so a subclass has to supply both.
    /// </summary>
    public abstract ICommunicationSettings GetCommunicationSettings();

    public abstract Task<DeviceOnlineStatus> CheckIsOnline();

    public abstract Task<DeviceOnlineStatus> CheckIsAutoDetected();

    public abstract Task<ReadWriteResult> WriteParameters(IEnumerable<Parameter> parameters);

    public abstract Task<ReadWriteResult> UpdateParameters(IEnumerable<Parameter> parameters);

    public abstract Task<Dictionary<Parameter, object>> ReadParametersValues(IEnumerable<Parameter> parameters);

    public abstract Task<ReadWriteResult> WriteAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes);

    public abstract Task<ReadWriteResult> UpdateAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes);

    public abstract Task<Dictionary<Attribute, object>> ReadAttributesValues(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes);

    /// <summary>
    /// Takes a password and a cancellation token and returns a Device.
    /// </summary>
    public abstract Task<Device> RereadDevice(String password, CancellationToken cancellationToken);

    /// <summary>
    /// Two devices are equal when Address, AdditionalInfo and Version match; ModbusAddress, the
    /// images and the services are not compared, so devices that differ only in Modbus address are
    /// equal.
    /// </summary>
    public override bool Equals(Object obj)
    {
      var deviceComm = obj as DeviceModbusCommunication;
      if (deviceComm == null)
        return false;
      return Address == deviceComm.Address && AdditionalInfo == deviceComm.AdditionalInfo && Version == deviceComm.Version;
    }

    public override int GetHashCode()
    {
      // Uses only Address and Version, a subset of the fields Equals compares, so equal devices
      // always hash alike. A null Address or Version throws here.
      return Address.GetHashCode() ^ Version.GetHashCode();
    }

    #endregion

    #region Методы

    /// <summary>
    /// When the field is null, each get returns a new empty dictionary that is not stored, so
    /// anything added to it is lost.
    /// </summary>
    internal Dictionary<string, IDeviceService> AvailableServices
    {
      get { return _availableServices ?? new Dictionary<string, IDeviceService>(); }
    }

    public T GetService<T>() where T : class
    {
      IDeviceService service;
      // The lookup key is T's short type name without its namespace. A missing key leaves service
      // null, and an entry of another type also comes back as null through the as cast.
      AvailableServices.TryGetValue(typeof(T).Name, out service);
      return service as T;
    }

    public IDictionary<String, IDeviceService> GetServices()
    {
      // Returns the live internal dictionary when one exists, so a caller's changes through
      // IDictionary alter this device's services.
      return AvailableServices;
    }
    #endregion
  }
}
