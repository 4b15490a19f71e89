/*
 * Reboots a HART device over a serial port. The constructor wraps the given settings in a
 * HartLoader, which is serialized with the service. Reboot reads those settings back and borrows a
 * pooled serial connection. It then opens a HART master on that connection's transport and sends
 * command 42 to the device's long address. Finally it closes the master and hands the connection
 * back to the pool. Any failure along the way reaches the caller as a CommunicationException.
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
    public class RebootService : IRebootService, ICommunicationRequiredService
    {
        [DataMember]
        private HartLoader _loader;

        public ILoader Loader => _loader;
        
        public string Name => "RebootService";

        public RebootService(IDeviceCommunicationSettings settings)
        {
            // The cast requires serial-port settings; any other settings type throws
            // InvalidCastException while the service is being built.
            _loader = new HartLoader { CommunicationSettings = (SerialPortDeviceCommunicationSettings)settings };
        }

        public async Task Reboot(IDeviceCommunication deviceCommunication)
        {
            try
            {
                var settings = (SerialPortDeviceCommunicationSettings)_loader.CommunicationSettings;
                var comCommunication = CommunicationPool.GetSerialPortConnection(
                    settings.SerialPort,
                    settings.BaudRate, settings.Parity,
                    settings.DataBits, settings.StopBits, true);

                // Declared outside the inner try so the finally block can reach it; the
                // null-conditional Close skips the master when its construction threw.
                HartCommunicationLite hartMaster = null;
                try
                {
                    hartMaster = new HartCommunicationLite(comCommunication.Transport);

                    var result = hartMaster.Open();

                    if (result != OpenResult.Ok)
                    {
                        // This throw still passes through the finally block, so the master is
                        // closed and the connection released before the outer catch runs.
                        throw new CommunicationException();
                    }

                    await new HartCommand42Communication().WriteData(hartMaster, null, null,
                        ((DeviceHartCommunication)deviceCommunication).LongAddress);

                    return;
                }
                finally
                {
                    hartMaster?.Close();
                    CommunicationPool.ReleaseConnection(comCommunication);
                }
            }
            catch (Exception)
            {
                // Every exception, including a failed connection request, is replaced by a new
                // CommunicationException, so the caller does not receive the original exception.
                throw new CommunicationException();
            }
        }
    }
}
