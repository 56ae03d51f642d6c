/*
 * Combines a camera object with a serial-connected Singlechip controller into one device.
 * FS2XEnumerate.GetCameras probes each serial port for a controller. InitCamera opens the
 * controller, reads its wavelength and calibration data, and finds the matching camera before
 * building an FS2XCamera that owns both. FS2XCamera re-raises events from both sides, passes most
 * image settings straight to the camera, and blocks on controller commands. The working mode
 * couples the camera trigger mode to the controller motor mode and decides how StartGrab runs.
 * While AutoExposure runs, camera frames go to an internal queue instead of GrabedData.
 */
using Cameras;
using Cameras.Enumerates;
using Cameras.Parms;
using FS2XCameras.Entitys;
using Singlechips;
using Singlechips.Structs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FS2XCameras
{
    /// <summary>
    ///FS2X 相机信息
    /// </summary>
    public class FS2XCameraInfo : CameraInfo
    {
        /// <summary>
        /// 串口名称
        /// </summary>
        public string PortName
        {
            // Serial port the controller answers on; GetCameras fills it and InitCamera opens this
            // port.
            get; set;
        }
        /// <summary>
        /// 固件版本号
        /// </summary>
        public string SoftwareVersion
        {
            get; set;
        }
        /// <summary>
        /// 硬件版本号
        /// </summary>
        public string HardwareVersion
        {
            get; set;
        }

        /// <summary>
        /// 电机最大速度，脉冲/帧，标定出厂参数
        /// </summary>
        internal int MaxSpeed
        {
            // Filled by InitCamera from the controller's calibration data; StartGrab combines it
            // with Pitch and PixelSize to cap the frame rate in CAM mode.
            get; set;
        }
        /// <summary>
        /// 电机丝距
        /// </summary>
        internal float Pitch
        {
            // Also filled by InitCamera from calibration data, and read only by that same
            // frame-rate cap in StartGrab.
            get; set;
        }

        /// <summary>
        /// 黑体标定状态, 标定黑体时打开为true, 反之为false
        /// </summary>
        public bool BlackCalibrationShutter
        {
            // Copied from the controller's info once, in the FS2XCamera constructor.
            get; set;
        }

    }

    /// <summary>
    /// FS2X相机操作
    /// </summary>
    public class FS2XCamera
    {
        #region 事件
        /// <summary>
        /// 采集数据委托
        /// </summary>
        
        public event GrabedDataEvent GrabedData;

        /// <summary>
        /// 相机连接异常中断委托
        /// </summary>        
        public event ConnectionLostEvent ConnectionLost;

        /// <summary>
        /// 相机已打开（相机已就绪）委托
        /// </summary>
        
        public event CameraOpenedEvent CameraOpened;

        /// <summary>
        /// 相机已关闭（相机未就绪）委托
        /// </summary>
        public event CameraClosedEvent CameraClosed;

        /// <summary>
        /// 开始采集完成委托
        /// </summary>
        
        public event GrabStartedEvent GrabStarted;

        /// <summary>
        /// 停止采集已完成委托
        /// </summary>
        public event GrabStoppedEvent GrabStopped;

        /// <summary>
        /// 参数变更通知委托
        /// </summary>
        public event ParamChangedEvent ParamChanged;

        /// <summary>
        /// 光学单片机(MCU)设备上按键按下委托
        /// </summary>
        public event ClickEvent Click;

        #endregion
        /// <summary>
        /// 相机是否已连接
        /// </summary>
        public bool IsOpen => _camera != null && _singlechip != null && _singlechip.IsConnected && _camera.IsOpen;

        /// <summary>
        /// 相机是否采集中
        /// </summary>
        public bool IsGrab => _camera == null ? false : _camera.IsGrab;

        /// <summary>
        /// 相机信息
        /// </summary>
        public FS2XCameraInfo Info { get; set; }

        #region 变量
        /// <summary>
        /// Camera that produces the frames; the constructor re-raises its events, and most getters
        /// and setters forward to it.
        /// </summary>
        private Camera _camera;
        /// <summary>
        /// Serial controller for the motor, lens and shutter; every Send or Read call on it is run
        /// through Task.Run and waited on synchronously.
        /// </summary>
        private Singlechip _singlechip;
        /// <summary>
        /// Decides which path StartGrab takes; set at construction (read from the controller when
        /// none is given) and changed only when SetWorkingMode's motor-mode command succeeds.
        /// </summary>
        private EnumWorkingMode _workingMode;
        /// <summary>
        /// True only while AutoExposure runs; the camera event handlers then queue frames instead
        /// of raising GrabedData, and they hold back GrabStarted, GrabStopped and ParamChanged.
        /// </summary>
        private bool _calcAutoExposure = false;
        /// <summary>
        /// Filled by the GrabedData handler during auto exposure; AutoExposure replaces it with a
        /// new queue before each measurement pass.
        /// </summary>
        private ConcurrentQueue<GrabData> _grabDataQueue = new ConcurrentQueue<GrabData>();
        /// <summary>
        /// Shared by StartGrab, StopGrab and the controller's MeasureComplete handler.
        /// </summary>
        private bool grabFlag = false;
        #endregion

        #region 私有(方法)

        /// <summary>
        /// 根据工作模式设置相机触发模式
        /// </summary>
        /// <param name="mode">工作模式</param>
        private void SetTriggerModeByWorkingMode(EnumWorkingMode mode)
        {
            // Gives up to three attempts, because the post-decrement test passes for 3, 2 and 1; a
            // failure after the last attempt is not reported to the caller.
            var retryout = 3;            
            while (retryout-- > 0)
            {
                var ret = false;
                // PREVIEW has no case, so ret stays false and all three passes run without
                // touching the camera.
                switch (mode)
                {
                    case EnumWorkingMode.CAM:
                        ret = _camera.SetTriggerMode(EnumTriggerMode.Software);
                        // The &= keeps a CAM attempt successful only if both the software trigger
                        // mode and the rising-edge activation were accepted.
                        ret &= _camera.SetTriggerActivation(EnumTriggerActivation.Rising);
                        break;
                    case EnumWorkingMode.SCAN:
                        ret = _camera.SetTriggerMode(EnumTriggerMode.Off);
                        break;
                }
                if(ret)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// 根据工作模式设置MCU电机模式
        /// </summary>
        /// <param name="mode">工作模式</param>
        private bool SetMotorModeByWorkingMode(EnumWorkingMode mode)
        {
            // Maps the working mode one-to-one onto the controller's motor mode and returns
            // whether the controller accepted it; any value outside the three known modes returns
            // false without sending anything.
            switch (mode)
            {
                case EnumWorkingMode.CAM:
                    // Running the send on a pool thread and blocking on GetResult keeps the async
                    // call from resuming on the caller's synchronization context, and GetResult
                    // rethrows the task's exception unwrapped.
                    return Task.Run(() => _singlechip.SendMotorMode(EnumMotorMode.CAM)).GetAwaiter().GetResult();
                case EnumWorkingMode.SCAN:
                    return Task.Run(() => _singlechip.SendMotorMode(EnumMotorMode.Scan)).GetAwaiter().GetResult();
                case EnumWorkingMode.PREVIEW:
                    return Task.Run(() => _singlechip.SendMotorMode(EnumMotorMode.Preview)).GetAwaiter().GetResult();
                default:
                    return false;
            }
        }

        /// <summary>
        /// 获取数据块中每一行的最大信号值
        /// </summary>
        /// <param name="grabData"></param>
        /// <returns></returns>
        private unsafe ushort[] GetSamplesMaxSignal(GrabData grabData)
        {
            // Values holds one row of Samples values per band, band after band, so sample i of
            // band g sits at index i + g * Samples; the result holds each sample's maximum across
            // all bands.
            var maxSingals = new ushort[grabData.Samples];

            // Values must hold at least Samples * Bands values, which is twice that many bytes for
            // 16-bit reads, because the pointer reads are not bounds-checked.
            fixed (byte* pdata = grabData.Values)
            {
                // One scratch array is reused for every sample and overwritten in full each time.
                var bandSignals = new ushort[grabData.Bands];
                // Bpp8 reads one byte per value; any other pixel format reads two bytes per value
                // as a ushort in the machine's byte order.
                if (grabData.PixelFormat == EnumPixelFormat.Bpp8)
                {
                    for (int i = 0; i < grabData.Samples; i++)
                    {
                        for (int g = 0; g < grabData.Bands; g++)
                        {
                            // Example with Samples = 3, Bands = 2 and bytes [10, 20, 30, 5, 40,
                            // 1]: sample 1 gathers 20 and 40, so its maximum is 40, and the full
                            // result is [10, 40, 30].
                            bandSignals[g] = pdata[i + g * grabData.Samples];
                        }
                        maxSingals[i] = bandSignals.Max();
                    }
                }
                else
                {
                    for (int i = 0; i < grabData.Samples; i++)
                    {
                        for (int g = 0; g < grabData.Bands; g++)
                        {
                            // The pointer is cast to ushort before the offset is added, so the
                            // index counts two-byte values, not bytes.
                            bandSignals[g] = *((ushort*)pdata + i + g * grabData.Samples);
                        }
                        maxSingals[i] = bandSignals.Max();
                    }
                }
            }
            return maxSingals;
        }
        #endregion

        #region API

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="Info"></param>
        /// <param name="singlechip"></param>
        /// <param name="camera"></param>
        public FS2XCamera(EnumWorkingMode? workingMode, FS2XCameraInfo Info, Singlechip singlechip, Camera camera)
        {
            _singlechip = singlechip;
            _camera = camera;
            // _singlechip is assigned first because GetWorkingMode reads the motor mode through it
            // when no mode is passed in.
            _workingMode = workingMode ?? GetWorkingMode();
            // The caller's info is filled with the camera's sensor details and the controller's
            // shutter state before it becomes this.Info.
            Info.ConnectionMethod = camera.Info.ConnectionMethod;
            Info.SensorSN = camera.Info.SensorSN;
            Info.SensorType = camera.Info.SensorType;
            Info.ConnectionMethod = camera.Info.ConnectionMethod;
            Info.BlackCalibrationShutter = singlechip.Info.BlackCalibrationShutter;

            this.Info = Info;
            // During auto exposure, frames are held back from subscribers and queued for
            // AutoExposure to measure.
            camera.GrabedData += (grabData) => { if (_calcAutoExposure) _grabDataQueue.Enqueue(grabData); else GrabedData?.Invoke(grabData); };
            camera.CameraOpened += () => { CameraOpened?.Invoke(); };
            camera.CameraClosed += () => { CameraClosed?.Invoke(); };
            // Start, stop and parameter-change notifications caused by AutoExposure's own grab and
            // settings changes are not passed on to subscribers.
            camera.GrabStarted += () => { if (!_calcAutoExposure) { GrabStarted?.Invoke(); } };
            camera.GrabStopped += () => { if (!_calcAutoExposure) { GrabStopped?.Invoke(); } };
            camera.ParamChanged += (paramType) => { if (!_calcAutoExposure) { ParamChanged?.Invoke(paramType); } };
            camera.ConnectionLost += () => { ConnectionLost?.Invoke(); };

            singlechip.Click += () => { Click?.Invoke(); };
            // A controller disconnect is raised as CameraClosed, and a reconnect raises nothing.
            singlechip.ConnectChange += (connectName, connected) =>
            {
                if (!connected)
                {
                    CameraClosed?.Invoke();
                }
            };
            // In CAM mode the controller ends the grab. A Normal completion stops the camera if it
            // is still grabbing and clears grabFlag, while any other status leaves both unchanged.
            singlechip.MeasureComplete += (status) =>
            {
                if (status == Singlechips.Enums.EnumGrabCompleteStatus.Normal)/* 采集完成*/
                {
                    if (camera?.IsGrab ?? false)
                        camera.StopGrab();
                    grabFlag = false;
                }
            };
        }

        /// <summary>
        /// 打开相机
        /// </summary>
        public void OpenCamera(params IBaseParam[] parms)
        {
            try
            {
                // The camera is opened before SetWorkingMode, which sets its trigger mode; the
                // mode applied is the one passed in or read at construction.
                _camera.OpenCamera(parms);
                if (!SetWorkingMode(_workingMode))
                    throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.SwitchModuleErr));
            }
            catch (Exception ex)
            {
                // Any failure closes both the controller and the camera. FS2XCamera never reopens
                // the controller, so a new instance from InitCamera is needed afterwards.
                Dispose();
                throw ex;
            }
        }

        /// <summary>
        /// 关闭相机
        /// </summary>
        public void CloseCamera()
        {
            // Closes only the camera; unlike Dispose, it leaves the controller connected.
            _camera.CloseCamera();
        }

        /// <summary>
        /// 开始采集
        /// </summary>
        /// <param name="frameRate">采集速度[帧/秒]</param>
        /// <param name="sampleBinning">空间方向行数/点数合并[仅在静态模式下有效]</param>
        /// <param name="lines">采集帧数</param>
        public void StartGrab(float frameRate, int lines, int sampleBinning, bool limitMaxFrameRate = false)
        {
            // Only zero is rejected; negative values pass this check.
            if (frameRate == 0 || lines == 0 || sampleBinning == 0)
                throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.PARAM_ERROR));

            // This flag guards against a second start while one is in progress. It is cleared when
            // start finishes or fails, when the MCU reports a normal measure completion, or when
            // grabbing is stopped.
            if (grabFlag)
            {
                return;
            }

            grabFlag = true;
            try
            {
                // CAM mode is driven through the controller, SCAN starts only the camera, and
                // PREVIEW starts nothing.
                if (_workingMode == EnumWorkingMode.CAM)
                {
                    // The PixelSize check keeps the cap from dividing by zero; sampleBinning is
                    // already known to be nonzero.
                    if (limitMaxFrameRate && Info.PixelSize != 0)
                    {
                        // Example: MaxSpeed 2000 and Pitch 2 give 2000 * 2 / 200 = 20; with
                        // PixelSize 5 and sampleBinning 2 the cap is 20 * 1000 / 10 = 2000, so a
                        // requested 3000 becomes 2000.
                        var movespeed = Info.MaxSpeed * Info.Pitch / 200.0F;
                        var maxFrameRate = movespeed * 1000 / (Info.PixelSize * sampleBinning);
                        frameRate = Math.Min(maxFrameRate, frameRate);
                    }
                    if (_camera.Info.SensorType == EnumSensorType.Office)//近红外增加一行数据用于消除轻微漂移
                    {
                        lines++;
                    }
                    // The controller gets the grab parameters before the camera starts, using the
                    // possibly capped frame rate and the possibly incremented line count; the byte
                    // cast keeps only the low 8 bits of sampleBinning, so 256 becomes 0.
                    var ret = Task.Run(() => _singlechip.SendGrabParams(new Singlechips.Entities.StructGrabParams()
                    {
                        AcquisitionFrameRate = frameRate,
                        SpatialPixel = lines,
                        SpatialBinning = (byte)sampleBinning
                    })).GetAwaiter().GetResult();
                    if (!ret)
                    {
                        grabFlag = false;           /* 出问题!未执行到能调用开始采图下发指令, 否则需自己在读帧线程中停图*/ 
                        throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.Fail));
                    }

                    // The camera is given the same frame rate that was sent to the controller.
                    _camera.SetAcquisitionFrameRate(frameRate);

                    // The camera is already grabbing before the controller is told to measure.
                    _camera.StartGrab();

                    // A stop command is sent ahead of the measure command. The && skips
                    // SendMeasure when SendStop fails, and either failure stops the
                    // already-started camera before throwing.
                    ret = Task.Run(() => _singlechip.SendStop()).GetAwaiter().GetResult();
                    ret = ret && Task.Run(() => _singlechip.SendMeasure()).GetAwaiter().GetResult();
                    if (!ret)
                    {
                        _camera.StopGrab();
                        grabFlag = false;
                        throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.SwitchModuleErr));
                    }
                }
                else if (_workingMode == EnumWorkingMode.SCAN)
                {
                    // SCAN mode starts the camera only and sends nothing to the controller.
                    _camera.StartGrab();
                }
            }
            finally
            {
                grabFlag = false;
            }

        }

        /// <summary>
        /// 停止采集
        /// </summary>
        public void StopGrab()
        {
            // Stops the camera first, then the controller; the controller's bool reply is ignored.
            _camera.StopGrab();
            Task.Run(() => _singlechip.SendStop()).GetAwaiter().GetResult();
            grabFlag = false;
        }

        /// <summary>
        /// 释放内存
        /// </summary>
        public void Dispose()
        {
            // Closes the controller before the camera; OpenCamera calls this when opening fails.
            _singlechip.Close();
            _camera.CloseCamera();
        }

        /// <summary>
        /// 自动曝光
        /// </summary>
        /// <param name="exposureTime">设定曝光后的曝光时间[微秒]</param>
        /// <param name="initExposureTime">初始曝光时间[微秒]</param>
        /// <param name="maxExposureTime"></param>
        /// <param name="targetSignalRatio"></param>
        /// <param name="targetSignalToleranceRatio"></param>
        /// <param name="grabLines"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public bool AutoExposure(out float exposureTime, float initExposureTime = 500, float maxExposureTime = 200000, float targetSignalRatio = 0.8f, float targetSignalToleranceRatio = 0.1f, int grabLines = 10, float timeout = 10000)
        {
            // The out value starts at initExposureTime and stays there when lens centering fails
            // and false is returned.
            exposureTime = initExposureTime;
            // Auto exposure runs only after the controller accepts the lens-center command;
            // otherwise the camera is not touched.
            if (Task.Run(() => _singlechip.SendLensCenterPosition()).GetAwaiter().GetResult())
            {
                // Inputs are clamped: the target ratio to 0.5 through 0.95, the tolerance ratio to
                // 0.05 through 0.3, and grabLines to 1 through 100.
                targetSignalRatio = Math.Min(0.95f, Math.Max(0.5f, targetSignalRatio));
                targetSignalToleranceRatio = Math.Min(0.3f, Math.Max(0.05f, targetSignalToleranceRatio));
                grabLines = Math.Min(100, Math.Max(1, grabLines));

                var stopwatch = Stopwatch.StartNew();
                // Set before the grab starts, so that the grab's frames go to the queue and its
                // start event is held back.
                _calcAutoExposure = true;

                var singalRatioScale = 1.00;
                // The pixel format's integer value is used as the exponent: a value of 12 gives a
                // full scale of 4096, a target of 4096 * 0.8 = 3276 after the ushort cast, and a
                // tolerance of 409.6.
                var fullScaleSignal = Math.Pow(2, (int)_camera.GetPixelFormat().Value);
                var targetSignal = (ushort)(fullScaleSignal * targetSignalRatio * singalRatioScale);
                var targetSignalTolerance = fullScaleSignal * targetSignalToleranceRatio * singalRatioScale;

                // The original exposure, trigger mode and frame rate are saved so that the finally
                // block can restore them; the exposure minimum also bounds the search.
                var orgExposureTime = _camera.GetExposureTime();
                var orgTriggerMode = _camera.GetTriggerMode();
                var orgFrameRate = _camera.GetAcquisitionFrameRate();

                try
                {
                    // The trigger mode is turned off, as in SCAN mode, before the grab starts.
                    _camera.SetTriggerMode(EnumTriggerMode.Off);
                    _camera.StartGrab();
                    var needAdjust = false;
                    do
                    {
                        // Each pass applies the current estimate, then applies the camera's
                        // reported maximum frame rate, which is read after that exposure change.
                        _camera.SetExposureTime(exposureTime);
                        _camera.SetAcquisitionFrameRate(_camera.GetAcquisitionFrameRate().Max);
                        // A fresh queue drops any frames collected at the previous exposure.
                        _grabDataQueue = new ConcurrentQueue<GrabData>();
                        var maxSingals = new List<ushort>();
                        while (true)
                        {
                            // While the queue is empty it is polled every 10 ms.
                            if (_grabDataQueue.TryDequeue(out GrabData grabData))
                            {
                                var samplesMaxSignal = GetSamplesMaxSignal(grabData);
                                // Example: 1000 samples give a topCount of 400, and with grabLines
                                // 10 collection stops after 4000 values, that is ten frames.
                                var topCount = (int)(samplesMaxSignal.Length * 0.4);//每行统计40%的像元
                                // Each frame adds its brightest topCount per-sample maxima, sorted
                                // in descending order with PLINQ.
                                maxSingals.AddRange(samplesMaxSignal.AsParallel().OrderByDescending(i => i).Take(topCount));//每行统计该行最亮的40%像元
                                // With fewer than 3 samples topCount is 0, so the first frame ends
                                // collection with nothing added.
                                if (maxSingals.Count >= topCount * grabLines)//当前行数
                                {
                                    break;
                                }
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                            // The timeout covers the whole call, not each pass, because the
                            // stopwatch started before the first pass.
                            if (stopwatch.ElapsedMilliseconds > timeout)//超时
                            {
                                break;
                            }
                        }
                        // If no frame arrived before the timeout, the exposure stays as it was and
                        // needAdjust keeps its previous value; the loop condition then ends on the
                        // timeout.
                        if (maxSingals.Count > 0)
                        {

                            // Averages the brightest half of the collected values; with 4000
                            // values that is the top 2000.
                            var maxSingalAverage = maxSingals.AsParallel().OrderByDescending(i => i).Take((int)(maxSingals.Count * 0.5)/*取信号排序前一半的平均值*/).Average(i => i);
                            // Raising a low average to the tolerance also limits how much one step
                            // can grow the exposure: with a tolerance of 409.6 and a target of
                            // 3276, the exposure grows at most about eightfold.
                            maxSingalAverage = Math.Max(maxSingalAverage, targetSignalTolerance);//防止除0

                            var ratio = 1.0f;
                            // The update is proportional: an exposure of 500 with a target of 3276
                            // and a measured average of 1638 gives 1000.
                            var value = exposureTime * targetSignal / maxSingalAverage * ratio;
                            exposureTime = (float)value;
                            // Another pass runs only while the new estimate lies strictly between
                            // the camera minimum and maxExposureTime, and the measured average
                            // missed the target by more than the tolerance.
                            needAdjust = (exposureTime > orgExposureTime.Min && exposureTime < maxExposureTime && Math.Abs(targetSignal - maxSingalAverage) > targetSignalTolerance);
                        }
                    } while (needAdjust && stopwatch.ElapsedMilliseconds < timeout);

                    // The result is clamped to the range from the camera minimum to maxExposureTime.
                    // The camera itself is then put back to its original exposure, frame rate and
                    // trigger mode, even when a step fails, so the caller has to apply the returned
                    // value.
                    exposureTime = Math.Max(Math.Min(exposureTime, maxExposureTime), orgExposureTime.Min);
                }
                finally
                {
                    // The grab is stopped and the settings restored while _calcAutoExposure is
                    // still true, so the resulting stop and parameter events do not reach
                    // subscribers.
                    _camera.StopGrab();
                    _camera.SetTriggerMode(orgTriggerMode.Value);
                    _camera.SetExposureTime(orgExposureTime.Value);
                    _camera.SetAcquisitionFrameRate(orgFrameRate.Value);
                    stopwatch.Stop();
                    // Cleared last, so that events from the restoring steps above stay held back.
                    _calcAutoExposure = false;
                }
                // True is returned even when the timeout ended the search; only a failed
                // lens-center command returns false.
                return true;

            }
            return false;
        }

        /// <summary>
        /// 重置
        /// </summary>
        /// <returns></returns>
        public bool SetReset()
        {
            return Task.Run(() => _singlechip.SendReset()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 重启相机
        /// </summary>
        /// <returns></returns>
        public bool SetRestart()
        {
            return Task.Run(() => _singlechip.SendRestart()).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Sends the connection type to the controller and blocks for its bool reply, like the
        /// other controller commands in this region.
        /// </summary>
        public bool SetConnectionMode(EnumConnectionType connectionType) => Task.Run(() => _singlechip.SendConnectionType(connectionType)).GetAwaiter().GetResult();

        /// <summary>
        /// 镜头中心定位
        /// </summary>
        /// <returns></returns>
        public bool SetLensCenterPosition()
        {
            // This is the same controller command that AutoExposure sends before measuring.
            return Task.Run(() => _singlechip.SendLensCenterPosition()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 相机预览定位
        /// </summary>
        /// <returns></returns>
        public bool SetCameraPreviewPosition()
        {
            return Task.Run(() => _singlechip.SendPreviewPosition()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 设定黑体标定快门打开/关闭
        /// </summary>
        /// <returns></returns>
        public bool SetBlackCalibrationShutter(bool open)
        {
            // Sends only the shutter command; Info.BlackCalibrationShutter is not changed here.
            return Task.Run(() => _singlechip.SendBlackCalibrationShutter(open)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 调焦增加
        /// </summary>
        /// <param name="value">调节量[默认20]</param>
        /// <returns></returns>
        public bool SetLensFocusIncrease(short value)
        {
            return Task.Run(() => _singlechip.SendLensFocusIncrease(value)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 调焦减少
        /// </summary>
        /// <param name="value">调节量[默认20]</param>
        /// <returns></returns>
        public bool SetLensFocusReduction(short value)
        {
            return Task.Run(() => _singlechip.SendLensFocusReduction(value)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 聚焦到最大值
        /// </summary>
        /// <returns></returns>
        public bool SetLensFocusMax()
        {
            return Task.Run(() => _singlechip.SendLensFocusMax()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 聚焦到最小值
        /// </summary>
        /// <returns></returns>
        public bool SetLensFocusMin()
        {
            return Task.Run(() => _singlechip.SendLensFocusMin()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 镜头光圈增加
        /// </summary>
        /// <param name="value">光圏增大值[value默认值10]</param>
        /// <returns></returns>
        public bool SetLensApertureIncrease(byte value)
        {
            return Task.Run(() => _singlechip.SendLensApertureIncrease(value)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 镜头光圈减少
        /// </summary>
        /// <param name="value">光圏减小值[value默认值10]</param>
        /// <returns></returns>
        public bool SetLensApertureReduction(byte value)
        {
            return Task.Run(() => _singlechip.SendLensApertureReduction(value)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 设定光圈至最大值80
        /// </summary>
        /// <returns></returns>
        public bool SetLensApertureMax()
        {
            return Task.Run(() => _singlechip.SendLensApertureMax()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 激光自动聚焦
        /// </summary>
        /// <returns></returns>
        public bool SetLaserAutofocus()
        {
            return Task.Run(() => _singlechip.SendLaserAutofocus()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 读取激光测距值
        /// </summary>
        /// <returns></returns>
        public float GetLaserDistance()
        {
            var ret = Task.Run(() => _singlechip.ReadLaserDistance()).GetAwaiter().GetResult();
            // Only the Value of the read result is passed on.
            return ret.Value;
        }

        /// <summary>
        /// 读取镜头支持的参数
        /// </summary>
        /// <returns></returns>
        public bool GetLensSupport()
        {
            // Returns the controller's bool reply; the lens parameters themselves are not returned
            // by this method.
            return Task.Run(() => _singlechip.ReadLensParameters()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 获取采集数据像素格式
        /// </summary>
        /// <returns></returns>
        public PixelFormat GetPixelFormat()
        {
            return _camera.GetPixelFormat();
        }

        /// <summary>
        /// 设置采集数据像素格式
        /// </summary>
        /// <param name="pixelFormat">像素格式[8bit/12bit/16bit]</param>
        /// <returns></returns>
        public bool SetPixelFormat(EnumPixelFormat pixelFormat)
        {
            return _camera.SetPixelFormat(pixelFormat);
        }

        /// <summary>
        /// 获取采集数据的帧的速度
        /// </summary>
        /// <returns>帧的速度[帧/秒]</returns>
        public AcquisitionFrameRate GetAcquisitionFrameRate()
        {
            return _camera.GetAcquisitionFrameRate();
        }

        /// <summary>
        /// 设置采集数据的帧的速度
        /// </summary>
        /// <param name="frameRate">帧的速度[帧/秒]</param>
        /// <returns></returns>
        public bool SetAcquisitionFrameRate(float frameRate)
        {
            return _camera.SetAcquisitionFrameRate(frameRate);
        }

        /// <summary>
        /// 获取曝光时间
        /// </summary>
        /// <returns>曝光时间[微秒]</returns>
        public ExposureTime GetExposureTime()
        {
            return _camera.GetExposureTime();
        }

        /// <summary>
        /// 设置曝光时间
        /// </summary>
        /// <param name="exposureTime">曝光时间[微秒]</param>
        /// <returns></returns>
        public bool SetExposureTime(float exposureTime)
        {
            return _camera.SetExposureTime(exposureTime);
        }

        /// <summary>
        /// 获取曝光模式
        /// </summary>
        /// <returns></returns>
        public ExposureMode GetExposureMode()
        {
            return _camera.GetExposureMode();
        }

        /// <summary>
        /// 设置曝光模式
        /// </summary>
        /// <param name="exposureMode">曝光模式</param>
        /// <returns></returns>
        public bool SetExposureMode(EnumExposureMode exposureAuto)
        {
            return _camera.SetExposureMode(exposureAuto);
        }

        /// <summary>
        /// 获取采集数据增益
        /// </summary>
        /// <returns></returns>
        public Gain GetGain()
        {
            return _camera.GetGain();
        }

        /// <summary>
        /// 设置采集数据增益
        /// </summary>
        /// <param name="gain">增益[分贝/dB]</param>
        /// <returns></returns>
        public bool SetGain(float gain)
        {
            return _camera.SetGain(gain);
        }

        /// <summary>
        /// 获取空间方向合并设置
        /// </summary>
        /// <returns></returns>
        public SampleBinning GetSampleBinning()
        {
            return _camera.GetSampleBinning();
        }

        /// <summary>
        /// 设置空间方向合并设置
        /// 仅在静态模式下使用
        /// </summary>
        /// <param name="binning">合并值</param>
        /// <returns></returns>
        public bool SetSampleBinning(EnumBinning binning)
        {
            return _camera.SetSampleBinning(binning);
        }

        /// <summary>
        /// 获取谱段方向合并设置
        /// </summary>
        /// <returns></returns>
        public BandBinning GetBandBinning()
        {
            return _camera.GetBandBinning();
        }

        /// <summary>
        /// 设置谱段方向合并设置
        /// 仅在静态模式下使用
        /// </summary>
        /// <param name="binning">合并值</param>
        /// <returns></returns>
        public bool SetBandBinning(EnumBinning binning)
        {
            return _camera.SetBandBinning(binning);
        }

        /// <summary>
        /// 获取谱段ROI
        /// </summary>
        /// <returns></returns>
        public BandROI GetBandROI()
        {
            return _camera.GetBandROI();
        }

        /// <summary>
        /// 设置谱段ROI
        /// </summary>
        /// <param name="roi"></param>
        /// <returns></returns>
        public bool SetBandROI(BandZone roi)
        {
            return _camera.SetBandROI(roi);
        }

        /// <summary>
        /// 获取空间维度
        /// </summary>
        /// <returns></returns>
        public Samples GetSamples()
        {
            return _camera.GetSamples();
        }

        /// <summary>
        /// 获取谱段维度
        /// </summary>
        /// <returns></returns>
        public Bands GetBands()
        {
            return _camera.GetBands();
        }

        /// <summary>
        /// 获取各谱段对应的波长
        /// </summary>
        /// <returns></returns>
        public Wavelength GetWavelength()
        {
            return _camera.GetWavelength();
        }

        /// <summary>
        /// 设置采集数据空间方向
        /// </summary>
        /// <param name="groundDirection">地面的方向[默认Left]</param>
        /// <returns></returns>
        public bool SetSampleDirection(EnumDirection sampleDirection)
        {
            return _camera.SetSampleDirection(sampleDirection);
        }

        /// <summary>
        /// 获取采集数据空间方向
        /// </summary>
        /// <returns></returns>
        public SampleDirection GetSampleDirection()
        {
            return _camera.GetSampleDirection();
        }

        /// <summary>
        /// 设置采集数据谱段方向
        /// </summary>
        /// <param name="groundDirection">地面的方向[默认Left]</param>
        /// <returns></returns>
        public bool SetBandDirection(EnumDirection bandDirection)
        {
            return _camera.SetBandDirection(bandDirection);
        }

        /// <summary>
        /// 获取采集数据谱段方向
        /// </summary>
        /// <returns></returns>
        public BandDirection GetBandDirection()
        {
            return _camera.GetBandDirection();
        }

        /// <summary>
        ///  读取当前工作模式
        /// </summary>
        /// <returns></returns>
        public EnumWorkingMode GetWorkingMode()
        {
            // Blocks on the controller's motor-mode read.
            var ret = Task.Run(() => _singlechip.ReadMotorMode()).GetAwaiter().GetResult();

            var mode = EnumWorkingMode.CAM;
            switch (ret.Value)
            {
                case EnumMotorMode.CAM:
                    mode = EnumWorkingMode.CAM;
                    break;
                case EnumMotorMode.Scan:
                    mode = EnumWorkingMode.SCAN;
                    break;
                case EnumMotorMode.Preview:
                    mode = EnumWorkingMode.PREVIEW;
                    break;
                // Any other motor mode maps to SCAN.
                default:
                    mode = EnumWorkingMode.SCAN;
                    break;
            }
            return mode;
        }

        /// <summary>
        /// 设置当前工作模式
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool SetWorkingMode(EnumWorkingMode mode)
        {
            // The camera trigger mode is set first, and its outcome does not affect the return
            // value. Only the controller's motor-mode reply decides the result, and only a
            // successful reply updates _workingMode.
            SetTriggerModeByWorkingMode(mode);
            var ret = SetMotorModeByWorkingMode(mode);
            if (ret)
            {
                _workingMode = mode;
            }
            return ret;
        }

        #endregion

    }

    /// <summary>
    /// FS2X相机枚举
    /// </summary>
    public class FS2XEnumerate
    {
        /// <summary>
        /// 枚举相机
        /// </summary>
        /// <returns></returns>
        public static List<FS2XCameraInfo> GetCameras()
        {
            // A single controller instance is reused, opened and closed for each port in turn.
            var singlechip = new Singlechip();
            var infos = new List<FS2XCameraInfo>();
            // Distinct drops repeated port names, so no port is probed twice.
            foreach (var port in Cameras.Tools.MultiPlatformSerialPort.GetPortNames().Distinct())
            {
                if (Task.Run(() => singlechip.Open(port, false, 115200, 1000)).GetAwaiter().GetResult())
                {
                    var ret = Task.Run(() => singlechip.ReadWaveLength()).GetAwaiter().GetResult();
                    // A port is listed only when the device reports both wavelength and motor
                    // support and its wavelength read succeeded; once opened, the port is closed
                    // afterwards whether or not it was listed.
                    if (singlechip.Info.EnableWavelength && singlechip.Info.EnableMotor && ret.Success)
                    {
                        var wavelength = ret.Value;

                        // The sensor type is mapped through its string form; if that string parses
                        // as no EnumSensorType, TryParse leaves the enum's default value.
                        Enum.TryParse<EnumSensorType>(wavelength.SensorType.ToString(), out EnumSensorType sensorType);
                        infos.Add(new FS2XCameraInfo()
                        {
                            DeviceCode = singlechip.Info.DeviceCode,
                            ModelName = singlechip.Info.DisplayModel,
                            PortName = port,
                            SerialNumber = singlechip.Info.SerialNumber,
                            SoftwareVersion = singlechip.Info.SoftwareVersion,
                            HardwareVersion = singlechip.Info.HardwareVersion,
                            SensorSN = CmdHelper.Bytes2String(ret.Value.SensorSN),
                            SensorType = sensorType,
                            PixelSize = wavelength.PixelSize,
                        });
                    }
                    singlechip.Close();
                }
            }
            return infos;
        }

        /// <summary>
        /// 初始化相机
        /// </summary>
        /// <param name="info">相机信息</param>
        /// <returns></returns>
        public static FS2XCamera InitCamera(FS2XCameraInfo info, EnumWorkingMode? workingMode = null)
        {
            var singlechip = new Singlechip();
            Camera camera;
            try
            {
                if (!singlechip.IsConnected)
                {
                    // Opens the port that GetCameras stored in info, with the same settings used
                    // there.
                    var status = Task.Run(() => singlechip.Open(info.PortName, false, 115200, 1000)).GetAwaiter().GetResult();
                    if (!status)
                        throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.PORT_ERROR));
                }
                // Wavelength data is read first and calibration data second; each failed read
                // throws its own error code.
                var readWLret = Task.Run(() => singlechip.ReadWaveLength()).GetAwaiter().GetResult();
                if (!readWLret.Success)
                    throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.SENSORINFO_ERROR));

                var readCBret = Task.Run(() => singlechip.ReadCaliberInfo()).GetAwaiter().GetResult();
                if (!readCBret.Success)
                    throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.ShutterInfo_ERROR));

                // These fields feed the frame-rate cap in StartGrab.
                info.MaxSpeed = readCBret.Value.Motor_MaxSpeed;
                info.Pitch = readCBret.Value.Pitch;
                info.PixelSize = readWLret.Value.PixelSize;

                Enum.TryParse<EnumSensorType>(readWLret.Value.SensorType.ToString(), out EnumSensorType sensorType);
                // The SensorSN bytes are converted with CmdHelper.Bytes2String, as in GetCameras.
                info.SensorSN = CmdHelper.Bytes2String(readWLret.Value.SensorSN);
                info.SensorType = sensorType;
                // The camera search uses this spec built from the controller's data; the
                // coefficients are listed from E down to A.
                var figSpecInf = new FigSpecInf
                {
                    DeviceCode = singlechip.Info.DeviceCode,
                    InternalSN = singlechip.Info.InternalNumber,
                    InstrumentSN = singlechip.Info.SerialNumber,
                    SensorSN = info.SensorSN,
                    Coefficients = new float[] { readWLret.Value.E, readWLret.Value.D, readWLret.Value.C, readWLret.Value.B, readWLret.Value.A },
                    SoftwareVersion = singlechip.Info.SoftwareVersion,
                    HardwareVersion = singlechip.Info.HardwareVersion,
                    Wavelengths = readWLret.Value.Wavelengths,
                    Pixels = readWLret.Value.Pixels,
                    DisplayModel = singlechip.Info.DisplayModel,
                    Bands = readWLret.Value.Bands,
                    Binning = readWLret.Value.Binning,
                    CreateTime = DateTime.Now,
                    Description = "",
                    IsNeutral = singlechip.Info.IsNeutral,
                    IsPrototype = singlechip.Info.IsPrototype,
                    BandNumber = (int)readWLret.Value.BandNumber,
                    BandStart = (int)readWLret.Value.BandStart,
                    PixelSize = readWLret.Value.PixelSize,
                    ReverseX = readWLret.Value.ReverseX == 1,
                    ReverseY = readWLret.Value.ReverseY == 1,
                    SensorType = sensorType,
                };
                // Up to three lookups run: the pre-decrement test continues after the first and
                // second, and stops when retryout reaches 0.
                var retryout = 3;
                do
                {
                    // Takes the first camera that matches the spec, or null when none is found.
                    camera = CameraEnumerate.GetCameras(figSpecInf).FirstOrDefault();
                    if (camera != null)
                    {
                        // A Loop connection ends the search with its own error instead of
                        // retrying.
                        if (camera.Info.ConnectionMethod == EnumConnectionMethod.Loop)
                            throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.ChangeTOPipeline));
                        break;
                    }
                    // After each failed lookup, including the last one, the controller is asked to
                    // restart, and if it accepts, the search waits three seconds.
                    if (Task.Run(() => singlechip.SendRestart()).GetAwaiter().GetResult())
                        Thread.Sleep(3000);
                } while (--retryout > 0);
                if (camera == null)
                {
                    throw new Exception(ResultErrorMessage.Invoke(EnumResultErrorCode.OpenCameraErr));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the Loop check, closes the controller and rethrows.
                singlechip.Close();
                throw ex;
            }
            // The new FS2XCamera takes over both devices, and the controller stays open for its
            // commands.
            return new FS2XCamera(workingMode, info, singlechip, camera);

        }
    }
}
