/*
 * Sets up the AMTI force plate: base initialization runs first, then platform size and spacing
 * come from the project's package settings.
 */
using UnityEngine;
using Solvira.Tools;

namespace Solvira.Device.Platform.Internal.StaticVR
{
    public class ForcePlateDevice_AMTI : ForcePlateDevice_Base
    {
        public override void Initialize()
        {
            base.Initialize();

            // If any link in the settings chain is null, the fixed default vector is used.
            _platformModelSettings.platformSize = Projects.GetProject()?.PackageData?.staticVR_AMTISettings?.platformSize ?? new Vector2(215f, 360f);
            _platformModelSettings.platformSpace = Projects.GetProject()?.PackageData?.staticVR_AMTISettings?.platformSpace ?? new Vector2(277f, 0f);
        }
    }
}
