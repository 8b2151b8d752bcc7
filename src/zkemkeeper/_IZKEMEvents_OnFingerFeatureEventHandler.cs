/*
 * Handler type for a COM event that passes one input integer, Score, matched to the COM type by
 * TypeIdentifier.
 */
namespace zkemkeeper
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;

    [TypeIdentifier("fe9ded34-e159-408e-8490-b720a5e632c7", "zkemkeeper._IZKEMEvents_OnFingerFeatureEventHandler")]
    public delegate void _IZKEMEvents_OnFingerFeatureEventHandler([In] int Score);
}
