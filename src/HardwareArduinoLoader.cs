using ArduinoUploader;
using BotTangoSerial;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using JalveVio.Bottango.UI;
using JalveVio.Core.Events;
using UnityEngine;
using CielaSpike;

/// <summary>
/// Uploads firmware to a board. Uno and Mega go through ArduinoUploader on a background task.
/// Impulse boards go over the air through the serial controller. Progress, log lines and state
/// arrive through thread-safe queues and are drained on the main thread in Update.
/// </summary>
public class HardwareArduinoLoader : MonoBehaviour
{
    public enum BoardModel { UnoNano, Mega, Bottango_Impulse }

    ArduinoSketchUploader arduinoUploader;

    HardwareESP32OTALoader esp32OTAUploader;

    Task uploadingTask;

    UploadLogger logger;
    ProgressReporter progress;

    System.Action<State> onStateChange;
    System.Action<double> onProgressUpdate;

    float lastUpdateTime;

    /// <summary>
    /// If no log, state or progress update arrives within this many seconds, the upload is failed.
    /// The clock resets on each update.
    /// </summary>
    float timeOutTime = 5.0f; //we'll want to raise this if we ever make a board that takes longer

    bool uploadingInProgress;

    SerialController restartingESP32 = null;
    bool disableRestartingESP32 = false;
    float restartAtTime = 0f;

    public void Upload(SerialController controller, string port, BoardModel model, bool includePCA, System.Action<State> onStateChange, System.Action<double> onProgressUpdate)
    {
        logger = new UploadLogger();
        progress = new ProgressReporter();

        this.onStateChange = onStateChange;
        this.onProgressUpdate = onProgressUpdate;

        lastUpdateTime = Time.realtimeSinceStartup;

        string firmwarePath = string.Empty;

        // An unrecognised model leaves the path empty and reaches neither upload branch.
        switch (model)
        {
            case BoardModel.UnoNano:

                if(includePCA)
                    firmwarePath = Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriverUnoPCA.ino.hex");
                else
                    firmwarePath = Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriverUno.ino.hex");
                break;

            case BoardModel.Mega:

                if(includePCA)
                    firmwarePath = Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriverMegaPCA.ino.hex");
                else
                    firmwarePath = Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriverMega.ino.hex");

                break;

            case BoardModel.Bottango_Impulse:

                firmwarePath = Path.Combine(Application.streamingAssetsPath, "BottangoArduinoDriver_Impulse.bin");
                break;

        }

        // The controller is taken offline first so normal comms do not hold the port the uploader
        // needs; its loop lets the port go on its own thread, so the upload waits for that.
        if (model == BoardModel.UnoNano || model == BoardModel.Mega)
        {
            SerialCommsManager.Instance.SetControllerLive(controller, false);

            SerialCommsManager.Instance.controllerMetaData[controller].Status = SerialControllerStatus.Uploading;

            EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(controller, SerialCommsManager.Instance.controllerMetaData[controller].Status));

            // Options for the uploader
            ArduinoSketchUploaderOptions options = new ArduinoSketchUploaderOptions()
            {
                FileName = firmwarePath,
                PortName = port,
                ArduinoModel = model == BoardModel.UnoNano ? ArduinoUploader.Hardware.ArduinoModel.UnoR3 : ArduinoUploader.Hardware.ArduinoModel.Mega2560
            };

            arduinoUploader = new ArduinoSketchUploader(
            options,
            this.logger,
            this.progress);

            // Only the Uno/Mega path sets this flag, so the timeout never fires for the
            // over-the-air upload.
            uploadingInProgress = true;

            // Runs on a worker thread. The uploader's callbacks must therefore only enqueue data,
            // which Update reads later.
            this.StartCoroutineAsync(UploadSketch(controller), out uploadingTask);
        }
        else if (model == BoardModel.Bottango_Impulse)
        {
            SerialCommsManager.Instance.controllerMetaData[controller].Status = SerialControllerStatus.Uploading;

            EventsManager.Instance.SendEvent(new UIEvent_ControllerStatusChanged(controller, SerialCommsManager.Instance.controllerMetaData[controller].Status));
            
            esp32OTAUploader = new HardwareESP32OTALoader(firmwarePath, controller, this, logger, progress);
            esp32OTAUploader.UploadFirmware();
        }
    }

    // This is a Coroutine in order to avoid that it blocks the Unity main thread
    // Without a coroutine, the app will run quickly into "Not responding"
    IEnumerator UploadSketch(SerialController controller)
    {
        while (controller.HasOpenBridge)
        {
            System.Threading.Thread.Sleep(10);
        }

        // This call blocks until the upload ends. The yield after it exists only to make this a
        // coroutine.
        arduinoUploader.UploadSketch();

        yield return null;
    }

    private void Update()
    {
        //check if we've shut down the comms for this driver, and if so we can wait then turn it back on to reconnect
        if(restartingESP32 != null)
        {
            // After an over-the-air flash, the controller is turned off once and turned back on 1
            // second later so it reconnects to the rebooted board.
            if(disableRestartingESP32)
            {
                SerialCommsManager.Instance.SetControllerLive(restartingESP32, false);
                disableRestartingESP32 = false;

                restartAtTime = Time.time + 1.0f;
            }

            if(Time.time >= restartAtTime)
            {
                SerialCommsManager.Instance.SetControllerLive(restartingESP32, true);
                restartingESP32 = null;
                restartAtTime = 0f;
            }
        }

        // Progress is drained first, even when no logger exists, so the last value is shown before
        // a final state completes the upload.
        if (progress != null)
        {
            double value;

            while (progress.progressChanges.TryDequeue(out value))
            {
                if (onProgressUpdate != null)
                    onProgressUpdate(value);


                lastUpdateTime = Time.realtimeSinceStartup;
            }
        }

        // Each queued message, state or progress value counts as activity and pushes back the
        // timeout.
        if (logger != null)
        {
            string msgLine;

            while (logger.messages.TryDequeue(out msgLine))
            {
                LogManager.Instance.Log(msgLine, 0);
                lastUpdateTime = Time.realtimeSinceStartup;
            }

            State state;

            while (logger.stateChanges.TryDequeue(out state))
            {

                if (onStateChange != null)
                    onStateChange(state);

                if (state == State.Failed || state == State.Succeeded)
                {
                    // Lines the upload queued while its states were being read still reach the log.
                    while (logger.messages.TryDequeue(out msgLine))
                    {
                        LogManager.Instance.Log(msgLine, 0);
                    }
                    Complete();
                    return; //once we complete we setup a null reference exception to logger, so the next thing we need to do is leave the method
                }

                lastUpdateTime = Time.realtimeSinceStartup;
            }

        }
        // The timeout compares against unscaled real time, so a paused or slowed game clock does
        // not hide a stalled upload.
        if (uploadingInProgress && Time.realtimeSinceStartup - lastUpdateTime >= timeOutTime)
        {
            LogManager.Instance.Log("ERR: Timed out attempting to upload driver to hardware. Did you select the right board type?", 0);

            if (onStateChange != null)
                onStateChange.Invoke(State.Failed);

            Complete();
        }
    }

    /// <summary>
    /// Cancels the worker task and drops all upload objects. Nulling logger and progress is what
    /// stops Update from draining further.
    /// </summary>
    void Complete()
    {
        if (uploadingTask != null)
        {
            uploadingTask.Cancel();
            uploadingTask = null;
        }

        logger = null;
        arduinoUploader = null;
        esp32OTAUploader = null;
        progress = null;
        uploadingInProgress = false;
    }

    /// <summary>
    /// Called from the flash command's completion. The actual restart is deferred to Update on the
    /// main thread.
    /// </summary>
    internal void HandleESP32Complete(SerialController controller)
    {
        restartingESP32 = controller;
        disableRestartingESP32 = true;
    }

    class UploadLogger : IArduinoUploaderLogger
    {
        public ConcurrentQueue<string> messages = new ConcurrentQueue<string>();
        public ConcurrentQueue<State> stateChanges = new ConcurrentQueue<State>();

        public void Debug(string message)
        {
        }

        /// <summary>
        /// Any error both logs the message and fails the upload. A null exception adds nothing to
        /// the text.
        /// </summary>
        public void Error(string message, System.Exception exception)
        {
            messages.Enqueue("ERR: " + message + exception?.ToString());
            SetState(State.Failed);
        }

        public void Info(string message)
        {
        }

        public void SetState(State state)
        {
            stateChanges.Enqueue(state);
        }

        public void Trace(string message)
        {
        }

        public void Warn(string message)
        {
            messages.Enqueue("WARN: " + message);
        }
    }

    class ProgressReporter : System.IProgress<double>
    {
        public ConcurrentQueue<double> progressChanges = new ConcurrentQueue<double>();

        public void Report(double value)
        {
            progressChanges.Enqueue(value);
        }
    }
}
