/*
 * Sends a firmware image file to a controller as a priority flash command over its existing comms
 * link. UploadFirmware reads the file, pauses the controller's time sync and queues the command.
 * When the command finishes, time sync resumes and the owning loader is told, so it can take the
 * controller offline and then bring it back live.
 */
using BotTangoSerial;
using System;

using System.IO;
using ArduinoUploader;
using ArduinoUploader.Hardware;
using JalveVio.Core.Events;
using JalveVio.Bottango.UI;

public class HardwareESP32OTALoader
{
    /// <summary>
    /// The logger is static, so each new loader replaces the one that all instances use.
    /// </summary>
    internal static IArduinoUploaderLogger Logger { get; set; }

    private readonly IProgress<double> _progress;

    string firmwarePath;

    SerialController controller;
    HardwareArduinoLoader sourceLoader;
    public HardwareESP32OTALoader(string firmwarePath, SerialController controller, HardwareArduinoLoader sourceLoader, IArduinoUploaderLogger logger = null, IProgress<double> progress = null)
    {
        this.controller = controller;
        this.sourceLoader = sourceLoader;
        
        Logger = logger;
        _progress = progress;

        this.firmwarePath = firmwarePath;

    }

    public void UploadFirmware()
    {
        // A missing or empty file is only logged. The method then returns without pausing time
        // sync or queuing anything, so no completion ever reaches the owning loader.
        if (!File.Exists(firmwarePath))
        {
            Utils.Log($"Firmware file not found at path: {firmwarePath}");
            return;
        }

        try
        {
            // Read the firmware file contents into a byte array
            byte[] imageBytes = File.ReadAllBytes(firmwarePath);

            if (imageBytes == null || imageBytes.Length == 0)
            {
                Utils.Log("Firmware byte array is null or empty.");
                return;
            }

            Utils.Log($"Firmware loaded successfully. Size: {imageBytes.Length} bytes.");

            // Initiate firmware flash command
            Action<bool> onComplete = (success) =>
            {
                controller.ResumeTimeSync();

                sourceLoader.HandleESP32Complete(controller);
            };

            CommandIntent_FlashFirmware flashCommand = new CommandIntent_FlashFirmware(imageBytes, _progress, Logger, onComplete);

            //we have to take priority over all other commands, or the comms criticaly fail
            controller.PauseTimeSync();
            controller.AddPriorityCommand(flashCommand);
        }
        catch (Exception ex)
        {
            Utils.Log("Exception while uploading firmware: " + ex.Message);
        }
    }

}
