/*
 * Drives the MotionVR platform over a serial port: it reads amplitude and factor settings from the
 * project, runs a state machine on each Update, and turns pitch, roll and heave modifiers into
 * four cylinder positions. Each position is scaled to 0–65535, clamped and written as two hex byte
 * strings, high byte first. The frame is then completed with a CRC-16 over the bytes so far and a
 * fixed trailer, converted to bytes and written to the port. The same framing builds the speed
 * command the states use to switch between slow and full speed. The port is opened by number,
 * replaced on every open and set to null on every close, which IsSerialPortReady reflects.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using UnityEngine;
using Solvira;
using Solvira.Tools;

namespace Solvira.Device.Platform.Internal.MotionVR
{
    public class DynamicPlatformDevice_MotionVR : DynamicPlatformDevice_Base
    {
        //#class fields (one line per field)
        protected SerialPort _serialPort;
        /// <summary>
        /// Null when no device is current or the current device is of another type, since the cast
        /// uses as.
        /// </summary>
        public static DynamicPlatformDevice_MotionVR Current => MotionVR_Manager.CurrentDynamicPlatformDevice as DynamicPlatformDevice_MotionVR;

        public override void Initialize()
        {
            base.Initialize();

            // Each setting falls back to its default when the project, its package data or the
            // MotionVR settings are missing; MaxPitchAmplitude and MaxRollAmplitude feed
            // GetCylinderSize directly.
            MaxPitchAmplitude = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.maxPitchAmplitude ?? 24.0f;
            MaxRollAmplitude = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.maxRollAmplitude ?? 24.0f;
            MaxHeaveAmplitude = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.maxHeaveAmplitude ?? 0.15f;
            FactorGlobal = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorGlobal ?? 0.25f;
            FactorFront = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorFront ?? 0.25f;
            FactorRear = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorRear ?? 0.25f;
            FactorLeft = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorLeft ?? 0.25f;
            FactorRight = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorRight ?? 0.25f;
            FactorTop = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorTop ?? 0.25f;
            FactorBottom = Tools.Projects.GetProject()?.PackageData?.motionVR_motionVRSettings?.factorBottom ?? 0.25f;
        }

        public override void Update()
        {
            // Each Update calls Process once, so the state machine advances at most one step per
            // call; nothing runs while usage is Disabled or before Activate has built a machine.
            if (PersistentSingleton<MotionVR_Manager>.Instance.usage == Usage.Disabled || _stateMachine is null)
            {
                return;
            }
            _stateMachine.Process();
        }

        public override void Activate()
        {
            SolviraPackageDebug.Log("Activate device", "MotionVR", context: "MotionVR", verbose: MotionVR_Manager.Verbose);
            // Rebuilds the machine only when there is none or it is not running, so calling
            // Activate while it runs keeps the current state.
            if (_stateMachine == null || !_stateMachine.IsRunning())
            {
                _stateMachine = new Solvira.Utility.StateMachine(new MotionVRState_Research());
            }
        }

        public override Solvira.Device.Platform.State GetState()
        {
            return base.GetState();
        }

        internal void SendInitToMotionVR(float speedCoefficient)
        {
            // Frame sending to initialize the platform in accelerated mode or not
            string speedString = Mathf.RoundToInt(Mathf.Clamp(speedCoefficient * 65535.0f, 0, 65535)).ToString("X4");
            // The coefficient is scaled to 0–65535 and sent as four hex digits split into two
            // bytes, high first. For 0.02, 0.02 × 65535 = 1310.7, which rounds to 1311, giving
            // "051F" and the bytes "05" and "1F". Values outside 0–1 are clamped, so 1.0 gives
            // "FFFF".
            List<string> mesg_list = new List<String> { "AA", "01", "04", speedString.Substring(0, 2), speedString.Substring(2, 2), "00", "00", "00", "00", "00" };
            // The CRC is computed over the ten bytes above and appended high byte first, before
            // the two trailing bytes, giving a 14-byte frame.
            string crc = Get_CRC_16_CCITT_XMODEM(string.Join(" ", mesg_list));
            mesg_list.Add(crc.Substring(0, 2)); //CRC
            mesg_list.Add(crc.Substring(2, 2)); //CRC
            mesg_list.Add("55");
            mesg_list.Add("00");
            try
            {
                SendHexToMotionVR(mesg_list.ToArray());
                SolviraPackageDebug.Log("Initialized with speed : " + speedCoefficient.ToString(), verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            }
            catch (Exception exc)
            {
                SolviraPackageDebug.LogException("Initialization exception", exc, context: "MotionVR");
                // Failures are logged and rethrown as CommunicationException carrying the original
                // message, which the Initialization state's Enter catches and logs.
                throw new Solvira.Device.Platform.CommunicationException("Can't send initialisation string (" + exc.Message + ")");
            }
        }

        internal override void Send(LogicalModifiers logicalModifiers)
        {
            SendLogicialModifiersToMotionVR(logicalModifiers);
        }

        internal void SendLogicialModifiersToMotionVR(LogicalModifiers modifiers)
        {
            // Bad values
            modifiers.Heave = Mathf.Clamp(modifiers.Heave, -1.0f, MotionVR_Manager.GetMaximalHeaveFactor());

            // Column i of signs gives the pitch and roll sign for cylinder i: (-1,-1), (-1,+1),
            // (+1,+1), (+1,-1). Pitch therefore moves cylinders 0 and 1 against 2 and 3, and roll
            // moves 0 and 3 against 1 and 2.
            float[] sizes = new float[4];
            float[,] signs = { { -1, -1, 1, 1 }, { -1, 1, 1, -1 } };

            for (int i = 0; i < 4; i++)
            {
                sizes[i] = GetCylinderSize(modifiers, signs[0, i], signs[1, i]);
            }

            int[] cylinderLogicialValues = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // Sizes lie in 0.05–0.2 after GetCylinderSize, so 0.2 maps to 65535 and the
                // neutral 0.125 maps to 0.625 × 65535 ≈ 40959.
                cylinderLogicialValues[i] = Mathf.RoundToInt(sizes[i] / 0.2f * 65535.0f);
            }

            string[] convert = new string[4];
            for (int i = 0; i < 4; i++)
            {
                // With pitch 1 and roll 0, cylinders 2 and 3 reach 65535, which is clamped and
                // sent as FBFF. Cylinders 0 and 1 reach 16384, sent as 4000.
                convert[i] = Mathf.Clamp(cylinderLogicialValues[i], 512, 64511).ToString("X4");
            }

            // The position frame is two header bytes, eight position bytes, two CRC bytes and two
            // trailer bytes, the same 14-byte length and trailer as the speed frame.
            List<string> values = new List<String> { "AA", "02" };
            for (int i = 0; i < 4; i++)
            {
                values.Add(convert[i].Substring(0, 2));
                values.Add(convert[i].Substring(2, 2));
            }
            string crc = Get_CRC_16_CCITT_XMODEM(string.Join(" ", values));
            values.Add(crc.Substring(0, 2)); //CRC
            values.Add(crc.Substring(2, 2)); //CRC
            values.Add("55");
            values.Add("00");

            try
            {
                // The sent modifiers are stored in the manager only when the write happened; a
                // null port returns false and leaves the stored value unchanged.
                if (SendHexToMotionVR(values.ToArray()))
                    MotionVR_Manager.SetSentLogicalModifiers(modifiers);
            }
            catch (Exception e)
            {
                throw new Solvira.Device.Platform.CommunicationException("Can't send data string (" + e.Message + ")");
            }
        }

        internal void SendLogicalValuesToMotionVR(int[] cylinderLogicialValues)
        {
            // Takes raw cylinder values instead of modifiers and applies the same clamp and
            // framing as SendLogicialModifiersToMotionVR, without storing anything in the manager.
            // The array must hold at least four values.
            string[] convert = new string[4];
            for (int i = 0; i < 4; i++)
            {
                convert[i] = Mathf.Clamp(cylinderLogicialValues[i], 512, 64511).ToString("X4");
            }

            List<string> values = new() { "AA", "02" };
            for (int i = 0; i < 4; i++)
            {
                values.Add(convert[i].Substring(0, 2));
                values.Add(convert[i].Substring(2, 2));
            }
            string crc = Get_CRC_16_CCITT_XMODEM(string.Join(" ", values));
            values.Add(crc.Substring(0, 2)); //CRC
            values.Add(crc.Substring(2, 2)); //CRC
            values.Add("55");
            values.Add("00");

            try
            {
                SendHexToMotionVR(values.ToArray());
            }
            catch (Exception e)
            {
                throw new Solvira.Device.Platform.CommunicationException("Can't send data string (" + e.Message + ")");
            }
        }

        internal bool SendHexToMotionVR(string[] hexCommandArray)
        {
            try
            {
                // A missing port is logged and reported as false rather than thrown, while a
                // failure during conversion or writing is rethrown as CommunicationException.
                if (_serialPort == null)
                {
                    SolviraPackageDebug.LogError("Trying to send a message to a null serial port !", "Ready : " + IsSerialPortReady(), context: "MotionVR");
                    return false;
                }
                byte[] buffer = GetBytesFromHex(hexCommandArray);

                _serialPort.Write(buffer, 0, buffer.Length);

                return true;
            }
            catch (Exception exc)
            {
                SolviraPackageDebug.LogException("Can't send hex message to the serial port.", exc, context: "MotionVR");
                throw new CommunicationException("[MotionVR] Can't send message : " + exc.Message);
            }
        }

        internal float GetCylinderSize(LogicalModifiers modifiers, float signPitch, float signRoll)
        {
            // hPitch is chosen so that a full modifier of 1 moves a cylinder by hPitch ×
            // tan(MaxPitchAmplitude / 2) / 2 = 0.075 from the 0.125 midpoint, reaching exactly
            // 0.05 or 0.2 for any amplitude setting. With the default 24°, tan 12° ≈ 0.2126 and
            // hPitch ≈ 0.706.
            var hPitch = 0.15f / Mathf.Tan((MaxPitchAmplitude / 2.0f) * Mathf.Deg2Rad);
            var hRoll = 0.15f / Mathf.Tan((MaxRollAmplitude / 2.0f) * Mathf.Deg2Rad);
            // Pitch, roll and heave offsets add, so combined moves can exceed the range and are
            // cut to 0.05–0.2. Heave 1 with the default 0.15 also adds 0.075.
            return Mathf.Clamp(0.125f + signPitch * hPitch * Mathf.Tan((MaxPitchAmplitude / 2.0f) * modifiers.Pitch * Mathf.Deg2Rad) / 2.0f + signRoll * hRoll * Mathf.Tan((MaxRollAmplitude / 2.0f) * modifiers.Roll * Mathf.Deg2Rad) / 2.0f + modifiers.Heave * MaxHeaveAmplitude / 2.0f, 0.05f, 0.2f);
        }

        // -------- Datas converter ---------
        internal static byte[] GetBytesFromHex(string[] Hex)
        {
            Byte[] buffer = new Byte[Hex.Length];
            for (int i = 0; i < Hex.Length; i++)
            {
                // Each element must be a hex string from 00 to FF, or Convert.ToByte throws.
                buffer[i] = Convert.ToByte(Hex[i], 16);
            }
            return buffer;
        }

        internal static string Get_CRC_16_CCITT_XMODEM(string hexaString)
        {
            // Spaces are removed and the rest is read as consecutive two-digit hex bytes, so the
            // input must have an even digit count once spaces are gone.
            hexaString = hexaString.Replace(" ", "");
            var hexaStringToByte = Enumerable.Range(0, hexaString.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexaString.Substring(x, 2), 16)).ToArray();

            ushort crc;
            ushort temp;

            ushort[] crcTable = new ushort[256];

            // Builds the 256-entry lookup table for polynomial 0x1021, processing the top bit
            // first, anew on each call.
            for (int i = 0; i < crcTable.Length; ++i)
            {
                crc = 0;
                temp = (ushort)(i << 8);

                for (byte j = 0; j < 8; ++j)
                {
                    if (((crc ^ temp) & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }

                    temp <<= 1;
                }

                crcTable[i] = crc;
            }

            // Starting from 0, each byte is folded in through the table, indexed by the register's
            // high byte. The result is formatted as four uppercase hex digits for the caller to
            // split into two bytes.
            crc = 0;

            for (int i = 0; i < hexaStringToByte.Length; ++i)
            {
                crc = (ushort)((crc << 8) ^ crcTable[(crc >> 8) ^ (0xff & hexaStringToByte[i])]);
            }

            return crc.ToString("X4"); //X:大写  x小写
        }


        internal void OpenSerialPort(int index)
        {
            // If no name ends with COMn, the current port is left untouched.
            var portTmp = SerialPort.GetPortNames().ToList().Find(x => x.EndsWith("COM" + index.ToString()));
            if (portTmp == null)
            {
                return;
            }

            try
            {
                // Any open port is closed first, so calling this on an already open port reopens
                // it rather than skipping, as the closure state does.
                CloseSerialPort();

                SolviraPackageDebug.Log("Try to open serial port : " + index.ToString(), verbose: MotionVR_Manager.Verbose, context: "MotionVR");
                string serialPortName = "COM" + index.ToString();
                _serialPort = new SerialPort(serialPortName);

                _serialPort.BaudRate = 19200;
                _serialPort.DataBits = 8;
                _serialPort.Parity = Parity.None;
                _serialPort.StopBits = StopBits.Two;
                _serialPort.RtsEnable = true;
                _serialPort.Handshake = Handshake.None;
                _serialPort.DtrEnable = true;

                _serialPort.Open();

                SolviraPackageDebug.Log("Serial port " + serialPortName + " opened !", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                SolviraPackageDebug.LogException("Catched exception on port openning", e, context: "MotionVR");
                // On failure the port is closed and nulled, so IsSerialPortReady stays false and
                // the polling states retry later.
                CloseSerialPort();
            }
        }

        internal SerialPort GetSerialPort()
        {
            return _serialPort;
        }

        internal bool IsSerialPortReady()
        {
            return (_serialPort != null) && (_serialPort.IsOpen);
        }

        internal void CloseSerialPort()
        {
            SolviraPackageDebug.Log("Want to close serial port", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            if (IsSerialPortReady())
            {
                _serialPort.Close();
            }
            else
            {
                SolviraPackageDebug.Log("Erreur SerialPort already closed", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            }
            // Nulling happens whether or not the port was open, so any later send returns false
            // until OpenSerialPort succeeds.
            _serialPort = null;
            SolviraPackageDebug.Log("SerialPort closed", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
        }

        public override void ForcedClosure()
        {
            CloseSerialPort();
        }

        //Overridings
        public override bool QuitAllowed(bool silentMode = false)
        {
            // Emergency stop takes priority and closes the port at once. Otherwise, a found
            // platform with a state machine blocks quitting, and quitting is allowed once either
            // is absent.
            if (MotionVR_Manager.IsEmergencyStop())
            {
                if (!silentMode) SolviraPackageDebug.Log("Authorized closure", "Emergency stop", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
                ForcedClosure();
                return true;
            }
            else if (MotionVR_Manager.IsFound() && _stateMachine != null)
            {
                if (!silentMode) SolviraPackageDebug.Log("Blocked closure", "Homing needed", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
                return false;
            }
            if (!silentMode) SolviraPackageDebug.Log("Authorized closure", "Homing ended", verbose: MotionVR_Manager.Verbose, context: "MotionVR");
            return true;
        }
    }
}
