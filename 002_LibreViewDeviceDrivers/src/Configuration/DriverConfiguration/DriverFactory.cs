/*
 * Builds driver instances from the driverConfiguration section. A device key maps to one
 * configured class, and a numeric group key maps to a comma-separated list of device keys, each
 * resolved through the string overload in list order.
 */
namespace LibreViewDeviceDrivers.Configuration.DriverConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Reflection;
    using Interfaces;

    internal class DriverFactory
    {
        public static IDriver GetInstance(string deviceType)
        {
            var driverConfiguration = ConfigurationManager.GetSection("driverConfiguration") as DriverConfigurationModel;
            // The first entry whose DeviceKey matches is used, and the null check covers a missing
            // section.
            var driverModel = driverConfiguration?.DriverCollection.Cast<DriverModel>().Where(x => x.DeviceKey == deviceType).ElementAt(0);
            if (driverModel == null)
                throw new InvalidOperationException();

            string className = driverModel.Namespace + "." + driverModel.ClassName;
            // The type is looked up only in this assembly and built through its public
            // parameterless constructor; for example, Namespace "A.B" with ClassName "C" gives
            // "A.B.C".
            return (IDriver)Activator.CreateInstance(Assembly.GetExecutingAssembly().GetType(className));
        }

        public static List<IDriver> GetInstance(int deviceType)
        {
            var driverConfiguration = ConfigurationManager.GetSection("driverConfiguration") as DriverConfigurationModel;
            // The integer is matched as its decimal text, so 7 finds deviceKey "7".
            var driverGroup = driverConfiguration?.DriverGroupCollection
                .Cast<DriverGroupModel>().Where(d => d.DeviceKey == deviceType.ToString());

            List<IDriver> instanceList = new List<IDriver>();
            // Keys are split on commas and trimmed, so "a, b" yields "a" and "b".
            var driverKeys = driverGroup.ElementAt(0).DriverKeys.Split(',').Select(k => k.Trim());
            foreach (var driverKey in driverKeys)
            {
                var driver = DriverFactory.GetInstance(driverKey);
                instanceList.Add(driver);
            }

            return instanceList;
        }
    }
}
