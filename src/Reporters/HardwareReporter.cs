/*
 * Writes the locally detected devices to SavedHardware.xdevexp inside a Hardware folder of the
 * output path. If any step throws, the partly written file is removed and the error is logged.
 */
using System;
using System.ComponentModel;
using System.IO;
using IXDEFEN.Core;
using IXDEFEN.Devices;
using IXDEFEN.Devices.Serialization;

namespace Diagnostics.Reporters
{
    [DisplayName("Hardware")]
    internal class HardwareReporter : IReporter
    {
        public void Report(ReporterContext context)
        {
            var outputPath = Path.Combine(context.OutputPath, "Hardware");
            Directory.CreateDirectory(outputPath);
            
            outputPath = Path.Combine(outputPath, "SavedHardware.xdevexp");
            
            try
            {
                var localDeviceProvider = new LocalDeviceProvider();
                ((IStartable)localDeviceProvider).Start();
                FileDeviceWriter.Write(localDeviceProvider, outputPath);
            }
            catch (Exception e)
            {
                // Removing the file on failure keeps a half-written export out of the report
                // folder.
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
                
                context.Log("Error retrieving Hardware.xdevexp: <br>" + e.Message);
            }
        }
    }
}
