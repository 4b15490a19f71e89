/*
 * Builds a ready-to-use Device from a parsed DeviceConfiguration by running several factories in a
 * fixed order. TreeFactory turns the configuration nodes into a tree and exposes parameter sets
 * that ServiceFactory needs to create the device services. DeviceImageFactory picks the on/off
 * icons, and a communication object is built from the services and icons. Both overloads catch any
 * exception, record it as a critical status, and return a Device with no tree and no communication
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.ProjectClasses;
using Jalmenex.CommonConfiguration;
using CommonFileConfigurationCommunication.Communications;

namespace CommonFileConfigurationCommunication.Factories
{
    public static class DeviceFactory
    {
        /// <summary>
        /// Online overload: the caller owns additionalStatuses, which is passed to TreeFactory and
        /// the Device. The communication object comes from DeviceCommunicationFactory using the
        /// supplied settings.
        /// </summary>
        public static Device CreateDevice(DeviceConfiguration configuration, IDeviceCommunicationSettings settings,
            List<AdditionalStatus> additionalStatuses, string deviceCategory)
        {
            try
            {
                // The tree factory must run first, because ServiceFactory needs the parameter sets
                // it collects from the nodes.
                var treeFactory = new TreeFactory(configuration.Nodes, additionalStatuses);
                var services = ServiceFactory.CreateServices(configuration.Services, configuration.Protocol.Name,
                    treeFactory.OnlineCheckParameters, treeFactory.ConflictCheckParameters,
                    treeFactory.TimeServiceParameters, treeFactory.DeviceInfoParameters,
                    treeFactory.SaveConfigParameters, treeFactory.RebootParameters, settings);
                // An unsupported protocol name makes this call throw ArgumentException. The catch
                // below turns that into a critical status.
                var deviceOnImage = DeviceImageFactory.GetDeviceOnImage(configuration.Protocol.Name, deviceCategory);
                var deviceOffImage = DeviceImageFactory.GetDeviceOffImage(configuration.Protocol.Name, deviceCategory);
                IDeviceCommunication communication = DeviceCommunicationFactory.
                    CreateCommunication(configuration.Protocol.Name, services, settings, deviceOnImage, deviceOffImage, configuration.Version);
                return new Device(treeFactory.Root, communication, configuration.Name, additionalStatuses, null);
            }
            catch (Exception exc)
            {
                // The error is appended to the caller's list, so any statuses already added before
                // the failure are kept.
                additionalStatuses.Add(new AdditionalStatus(ErrorLevel.Critial, exc.Message));
                return new Device(null, null, configuration.Name, additionalStatuses, null);
            }
        }

        /// <summary>
        /// Offline overload: no communication settings are supplied, so services get null settings
        /// and a DeviceOfflineCommunication is used. Only that object receives protocolName.
        /// Services and icons are keyed by configuration.Protocol.Name.
        /// </summary>
        public static Device CreateDevice(
            DeviceConfiguration configuration,
            string protocolName,
            string deviceCategory)
        {
            // A fresh list is made here, so failures show up only through the returned Device.
            var additionalStatuses = new List<AdditionalStatus>();
            try
            {
                var treeFactory = new TreeFactory(configuration.Nodes, additionalStatuses);
                var services = ServiceFactory.CreateServices(configuration.Services, configuration.Protocol.Name,
                    treeFactory.OnlineCheckParameters, treeFactory.ConflictCheckParameters,
                    treeFactory.TimeServiceParameters, treeFactory.DeviceInfoParameters,
                    treeFactory.SaveConfigParameters, treeFactory.RebootParameters, null);
                var deviceOnImage = DeviceImageFactory.GetDeviceOnImage(configuration.Protocol.Name, deviceCategory);
                var deviceOffImage = DeviceImageFactory.GetDeviceOffImage(configuration.Protocol.Name, deviceCategory);
                var communication = new DeviceOfflineCommunication(
                    services,
                    deviceOnImage, deviceOffImage,
                    protocolName, configuration.Version);
                return new Device(treeFactory.Root, communication, configuration.Name, additionalStatuses, null);
            }
            catch (Exception exc)
            {
                additionalStatuses.Add(new AdditionalStatus(ErrorLevel.Critial, exc.Message));
                return new Device(null, null, configuration.Name, additionalStatuses, null);
            }
        }
    }
}
