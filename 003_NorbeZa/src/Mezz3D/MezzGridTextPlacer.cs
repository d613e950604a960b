using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using NorbeZa.AdvanceSteel;

namespace NorbeZa.Mezz3D;

/// <summary>
/// Turns the <see cref="MezzGridNotesBuilder.LabelSpec"/> list into actual MText entities on the
/// layer <c>AP-Mezz-Text</c>.
/// </summary>
/// <remarks>
/// SOLID: SRP — pure DB writer; the layout maths live in <see cref="MezzGridNotesBuilder"/>.
/// </remarks>
public static class MezzGridTextPlacer
{
    /// <summary>Z of the label plane.</summary>
    public const double LabelZMm = 0;

    /// <summary>
    /// Adds text into the current space. Locks the document and opens / commits its own
    /// transaction. Returns the number of text entities placed.
    /// </summary>
    public static int Place(Document doc, MezzGridInput input, MezzGridResult grid, ICollection<string>? handles = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(grid);

        // Labels are built before locking, so an empty list returns without opening a transaction.
        var labels = MezzGridNotesBuilder.BuildLabels(input, grid);
        if (labels.Count == 0)
        {
            return 0;
        }

        // All text goes at Z 0, whatever the base or floor height.
        var stackZ = LabelZMm;
        // Text is turned by the plan rotation, in radians, so it runs along the rotated grid.
        var rot = MezzPlanRotation.NormalizeDeg(input.PlanRotationDeg) * (Math.PI / 180.0);

        var db = doc.Database;
        var placed = 0;

        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The AP-Mezz-Text layer must exist before an entity's Layer is set to it.
            LayerHelper.EnsureLayers(db, tr);
            var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            foreach (var label in labels)
            {
                if (string.IsNullOrWhiteSpace(label.Text))
                {
                    continue;
                }

                // Same local-to-world mapping as the grid, so labels follow the rotated plan.
                var (wx, wy) = MezzPlanRotation.ToWorld(label.LocalX, label.LocalY, input);

                var mText = new MText
                {
                    Contents = label.Text,
                    Location = new Point3d(wx, wy, stackZ),
                    TextHeight = label.HeightMm,
                    Attachment = AttachmentPoint.MiddleLeft,
                    Rotation = rot,
                };
                mText.Layer = "AP-Mezz-Text";
                mText.Color = Color.FromColorIndex(ColorMethod.ByAci, 3); // AutoCAD colour 3 = green
                mText.TextStyleId = db.Textstyle; // Standard or whatever the host drawing has

                btr.AppendEntity(mText);
                tr.AddNewlyCreatedDBObject(mText, true);
                // The handle is read only after the entity has joined the database.
                handles?.Add(mText.Handle.ToString());
                placed++;
            }

            // Without Commit, the new text is discarded when the transaction is disposed.
            tr.Commit();
        }

        return placed;
    }
}
