/*
 * Sends a HART zero-adjustment command to a device over a serial port and reports success as a
 * bool. The constructor wraps the given settings in a serialized HartLoader. SetZero reads those
 * settings back and borrows a pooled serial connection. It then opens a HART master and sends
 * command 43 to the device's long address. Finally it closes the master and releases the
 * connection. Unlike the reboot service, failures never throw to the caller: a failed open or any
 * exception yields false.
 */
using System;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Communications.Loaders;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.Services;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using Communication.HartLite;
using CommunicationManager;
using Jalmenex.Common.HartConfigurations.Communications;

namespace CommonFileConfigurationCommunication.Services.HartProtocol
{
    [DataContract(IsReference = true)]
    public class ZeroAdjustmentService : IZeroAdjustmentService, ICommunicationRequiredService
    {
        [DataMember]
        private HartLoader _loader;

        public ILoader Loader => _loader;

        public string Name => "ZeroAdjustmentService";

        public ZeroAdjustmentService(IDeviceCommunicationSettings settings)
        {
            // Only serial-port settings are accepted; any other type makes the cast throw during
            // construction.
            _loader = new HartLoader { CommunicationSettings = (SerialPortDeviceCommunicationSettings)settings };
        }

        public async Task<bool> SetZero(IDeviceCommunication deviceCommunication)
        {
            try
            {
                var settings = (SerialPortDeviceCommunicationSettings)_loader.CommunicationSettings;
                var comCommunication = CommunicationPool.GetSerialPortConnection(
                    settings.SerialPort,
                    settings.BaudRate, settings.Parity,
                    settings.DataBits, settings.StopBits, true);

                // Declared before the inner try so the finally block can close it; stays null if
                // construction throws.
                HartCommunicationLite hartMaster = null;
                try
                {
                    hartMaster = new HartCommunicationLite(comCommunication.Transport);

                    var result = hartMaster.Open();

                    if (result != OpenResult.Ok)
                    {
                        // Returning here still runs the finally block, so the connection goes back
                        // to the pool.
                        return false;
                    }

                    await new HartCommand43Communication().WriteData(hartMaster, null, null,
                        ((DeviceHartCommunication)deviceCommunication).LongAddress);

                    return true;
                }
                finally
                {
                    hartMaster?.Close();
                    CommunicationPool.ReleaseConnection(comCommunication);
                }
            }
            catch (Exception)
            {
                // All exceptions are swallowed, so callers can tell only success (true) from any
                // failure (false), without the cause.
                return false;
            }
            
        }
    }
}
