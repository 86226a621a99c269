/*
 * Same two-plate device, but after the base setup it replaces plate size, spacing and coefficient
 * with the motion-VR settings, using the same defaults when any link of the chain is null.
 */
namespace Solvira.Device.Platform.Internal.StaticVR
{
    /// <summary>
    /// MOTION_VR TEMP DEVICE
    /// </summary>
    public class ForcePlateDevice_MotionVRPlates : ForcePlateDevice_KFORCEPlates
    {
        public override void Initialize()
        {
            base.Initialize();
            _platformModelSettings.platformSize = Solvira.Tools.Projects.GetProject()?.PackageData?.staticVR_motionVRSettings?.platformSize ?? new UnityEngine.Vector2(215, 360);
            _platformModelSettings.platformSpace = Solvira.Tools.Projects.GetProject()?.PackageData?.staticVR_motionVRSettings?.platformSpace ?? new UnityEngine.Vector2(277, 0);
            coefficient = Solvira.Tools.Projects.GetProject()?.PackageData?.staticVR_motionVRSettings?.coefficent ?? new UnityEngine.Vector2(1.340599f, 1.512605f);
        }
    }
}
