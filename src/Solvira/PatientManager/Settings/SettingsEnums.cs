namespace Solvira.PatientManager.Settings
{
    /// <summary>
    /// Values of the settings files' string fields, parsed by name with EnumParser.
    /// </summary>
    public enum Language
    {
        EN,
        FR
    }

    public enum DateFormat
    {
        DMY,
        MDY,
        YMD
    }

    public enum UnitSystem
    {
        METRIC,
        IMPERIAL
    }

    /// <summary>
    /// Unit of a GPv3 parameter or result, for display and for the imperial conversion.
    /// </summary>
    public enum Units
    {
        Length_mm,
        Length_cm,
        Length_m,
        Length_km,
        Time_ms,
        Time_s,
        Time_m,
        Time_h,
        Time_day,
        Speed_ms,
        Speed_kmh,
        Speed_angular,
        Mass_g,
        Mass_kg,
        Angle,
        Frequency,
        Percentage,
        Logmar,
        Decimal,
        Custom
    }

    public enum SteeringWheelDevice
    {
        THRUSTMASTER_T150
    }

    /// <summary>
    /// The value indexes StaticVR_Manager's device list, so the order follows that list.
    /// </summary>
    public enum ForcePlateDevice
    {
        KFORCE_PLATES,
        MOTIONVR_PLATES,
        AMTI,
        NONE
    }

    /// <summary>
    /// The value indexes MotionVR_Manager's device list, so the order follows that list: MOTIONVRPLUS,
    /// the MotionVR platform with the surge actuator that MotionVRPlus_Manager serves, indexes the
    /// same MotionVR device as MOTIONVR.
    /// </summary>
    public enum DynamicPlatformDevice
    {
        MOTIONVR,
        MOTIONVRPLUS,
        MOTIONSYSTEM,
        NONE
    }
}
