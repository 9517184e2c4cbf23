/*
 * Declares managed entry points into the native TrackLog.dll, which reads, exports and clears a
 * device's track log and reads or writes its settings. Work goes through integer handles:
 * getReadLogHandle and getConfigHandle take a port number, and later calls take the handle they
 * return. A log read is started, polled with getReadLogProgress and optionally stopped, and its
 * handle then feeds the exports; settings are read into a config handle, queried or changed by the
 * get and set calls, and written back. Failures come back through a ref errorno that getErrorMsg2
 * turns into text, while native string results pass through private IntPtr imports and public
 * copying wrappers.
 */
using System;
using System.Runtime.InteropServices;

namespace TrackLogLibrary
{
    /// <summary>
    /// Holds only static imports and wrappers and keeps no state of its own; all state lives behind
    /// the native handles.
    /// </summary>
    class TrackLogAPI
    {
        #region Library License

        /// <summary>
        /// Every import here uses CharSet.Unicode, so string arguments reach the DLL as
        /// null-terminated UTF-16. Boolean results and arguments have no MarshalAs, so they use the
        /// default 4-byte Win32 BOOL, where any nonzero value reads as true.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean setLicenseTxt(String license);

        #endregion

        #region Com Port GetLog API Definition

        // language
        public enum LANG_E
        {
	        /// <summary>
	        /// These values go to getErrorMsg2's language argument as plain ints, so the numbers
	        /// must match what the DLL expects.
	        /// </summary>
	        L_ENGLISH = 0,
	        L_SPANISH = 1
        };

        // Full
        public enum DeviceFullMode_E
        {
	        /// <summary>
	        /// Cast to int for setDeviceFullMode and compared with getDeviceFullMode's int result;
	        /// the numbers agree with the comments on those two declarations.
	        /// </summary>
	        FULL_STOP = 0,
	        FULL_OVERWRITE = 1	
        };

        // Com Port Log Read
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getReadLogHandle(int comport);
        /// <summary>
        /// getReadLogHandle above takes a port number, and the form passes -1. startReadLog returns
        /// no result and no errorno, so the form learns how the read is going only by polling
        /// getReadLogProgress.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void startReadLog(int handle);
        /// <summary>
        /// As the form uses it, a return of 0 means the read is still running, progress is a
        /// percentage for a 0 to 100 bar, and errorno is nonzero on failure.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getReadLogProgress(int handle, ref int progress, ref int errorno);
        /// <summary>
        /// Ends a read early; the form calls it only while its reading flag is set.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void stopReadLog(int handle);

        // Export Points
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int exportCSV(int handle, string filename, int nLocalTimeShiftMinutes, ref int errorno);
        /// <summary>
        /// exportCSV above takes the read handle, a target file name and a local time offset in
        /// minutes (480 for UTC+8); the form treats a result of 0 or less, or a nonzero errorno, as
        /// failure. exportTrackTxt and exportHtml take no offset.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int exportTrackTxt(int handle, string filename, ref int errorno);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int exportHtml(int handle, string filename, ref int errorno);
        /// <summary>
        /// Unlike the other exports, exportTRK takes an extra int, nSeparateMin, before errorno;
        /// the form calls only exportCSV.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int exportTRK(int handle, string filename, int nSeparateMin, ref int errorno);

        // Clear Com Port Log
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int clearDeviceLog(int comport, ref int errorno);

        // Com Port Config
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getConfigHandle(int comport);
        /// <summary>
        /// getConfigHandle and clearDeviceLog above take a port number rather than a handle.
        /// readConfigFromDevice fills the config handle, and the form reads getters only after it
        /// returns a positive value with errorno 0.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int readConfigFromDevice(int handle, ref int errorno);

        /// <summary>
        /// These getters take no errorno, so the form calls them only after readConfigFromDevice
        /// has succeeded on the same handle.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getDeviceLogModeMinTime(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getDeviceLogModeMinDist(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getDevideLogModeMinSpeed(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getDeviceFullMode(int handle); // 0: FULL_STOP, 1: FULL_OVERWRITE
        /// <summary>
        /// The form shows this value with a percent sign appended.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int getDeviceMemUsage(int handle);
        /// <summary>
        /// The library owns the returned buffer, so it comes back as a pointer that the runtime does
        /// not free; getDeviceIDName2 copies it.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr getDeviceIDName(int handle);

        /// <summary>
        /// Copies the wide string at the returned pointer into a managed string; an IntPtr.Zero
        /// result gives null rather than an exception.
        /// </summary>
        public static string getDeviceIDName2(int handle)
        {
            return Marshal.PtrToStringUni(getDeviceIDName(handle));
        }
        /// <summary>
        /// Each Boolean getter reports one on/off setting of the config handle; of these the form
        /// reads getUTC and getBuzzer.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getUTC(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getMS(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getVALID(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getLATITUDE(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getLONGITUDE(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getHEIGHT(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getSPEED(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getTRACK(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getDSTA(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getDAGE(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getPDOP(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getHDOP(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getVDOP(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getNSAT(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getSID(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getELE(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getAZI(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getSNR(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getRCR(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getDISTANCE(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean get5Hz(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getVibration(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getBuzzer(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getVibrationUnderCharging(int handle);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern Boolean getPOILog(int handle);

        /// <summary>
        /// The setters mirror the getters, take the same config handle and return nothing; the form
        /// follows them with writeConfigToDevice to send the values to the device.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDeviceLogModeMinTime(int handle, int minTime);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDeviceLogModeMinDist(int handle, int minDist);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDevideLogModeMinSpeed(int handle, int minSpeed);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDeviceFullMode(int handle, int fullMode); // 0: FULL_STOP, 1: FULL_OVERWRITE
        /// <summary>
        /// IDName is passed as a UTF-16 string; the form sets it to a short test name.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDeviceIDName(int handle, string IDName);
        /// <summary>
        /// Each Boolean setter argument is passed as a 4-byte BOOL: 1 for true and 0 for false.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setUTC(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setMS(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setVALID(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setLATITUDE(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setLONGITUDE(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setHEIGHT(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setSPEED(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setTRACK(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDSTA(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDAGE(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setPDOP(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setHDOP(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setVDOP(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setNSAT(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setELE(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setAZI(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setSNR(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setRCR(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setDISTANCE(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void set5Hz(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setVibration(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setBuzzer(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setVibrationUnderCharging(int handle, Boolean bSet);
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern void setPOILog(int handle, Boolean bSet);

        /// <summary>
        /// Sends the handle's settings to the device; as with readConfigFromDevice, the form counts
        /// a positive result with errorno 0 as success.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int writeConfigToDevice(int handle, ref int errorno);
        /// <summary>
        /// resetDevice takes a config handle and has no errorno; the form does not call it.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        public static extern int resetDevice(int handle);

        /// <summary>
        /// Private because it returns a native pointer that getErrorMsg2 converts.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr getErrorMsg(int errorno, int language);

        /// <summary>
        /// Takes no arguments and returns a native string pointer; GetWorkSpace2 below wraps it the
        /// same way as the other string calls.
        /// </summary>
        [DllImport("TrackLog.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetWorkSpace();

        public static string GetWorkSpace2()
        {
            return Marshal.PtrToStringUni(GetWorkSpace());
        }

        /// <summary>
        /// The language argument takes LANG_E values; the form passes L_ENGLISH.
        /// </summary>
        public static string getErrorMsg2(int errorno, int language)
        {
            // PtrToStringUni reads up to the first null character; a null pointer gives a null
            // string.
            return Marshal.PtrToStringUni(getErrorMsg(errorno, language));
        }
        #endregion
    }
}
