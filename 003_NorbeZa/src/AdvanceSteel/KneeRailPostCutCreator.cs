using System;
using System.Collections.Generic;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Rail↔post joint builder. The pair (post + knee rail) gets an Advance Steel
    /// <see cref="UserAutoConstructionObject"/> using the <c>FitterJoint</c> rule, falling
    /// back to the <c>FitterJoint1</c> rule definition.
    /// </summary>
    public static class KneeRailPostCutCreator
    {
        /// <summary>
        /// Create the joint between a knee rail and a post (by post <see cref="ObjectId"/>).
        /// Returns false when the post cannot be opened or no rule definition succeeds.
        /// </summary>
        public static bool TryCutAtObject(
            StraightBeam rail,
            ObjectId postId,
            double x,
            double y,
            double z)
        {
            // Nothing is opened for a null rail or a null post id.
            if (rail == null || postId.IsNull())
            {
                return false;
            }

            // A post that cannot be opened gives false and no joint.
            FilerObject? post = DatabaseManager.Open(postId);
            if (post == null)
            {
                return false;
            }

            return TryCutAgainst(rail, post, x, y, z);
        }

        public static bool TryCutAgainst(
            StraightBeam memberToCut,
            FilerObject staysWhole,
            double x,
            double y,
            double z)
        {
            if (memberToCut == null || staysWhole == null)
            {
                return false;
            }

            // Both members are picked at the same point, the rail end being joined.
            var pos = new Point3d(x, y, z);

            // Post first, then the rail, both picked at the rail end point.
            var pairs = new List<Tuple<FilerObject, Point3d>>
            {
                Tuple.Create(staysWhole, pos),
                Tuple.Create((FilerObject)memberToCut, pos)
            };

            // FitterJoint is tried first, then FitterJoint1. The first rule whose object
            // constructs is used.
            foreach (string ruleName in new[] { "FitterJoint", "FitterJoint1" })
            {
                try
                {
                    // A rule counts only when its joint is in the database; AutoUpdate and
                    // UpdateDrivenConstruction failures are ignored.
                    var joint = new UserAutoConstructionObject(ruleName, pairs, new List<Point3d>());
                    try { joint.AutoUpdate = true; } catch { }
                    try { joint.WriteToDb(); } catch { }
                    try { joint.UpdateDrivenConstruction(); } catch { }
                    if (joint.GetObjectId().IsNull()) continue;
                    return true;
                }
                catch
                {
                    // Try next rule definition.
                }
            }

            return false;
        }
    }
}
