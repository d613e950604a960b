/*
 * Builds the support columns under each intermediate landing. Build checks every size first, then
 * pairs landing start and end points by index. For each pair it fixes one X and one vertical
 * range, and gives it a left and a right column. Each column sits inboard of the stringer's inner
 * face, behind its end plate. The helper methods produce the plate rectangles, and the base plate
 * is shifted, never cut, to stay inside the stair's Y footprint.
 */
using NorbeZa.Models;

namespace NorbeZa.Calculations
{
    public static class LandingSupportColumnCalculator
    {
        /// <summary>
        /// These millimetre defaults are also the parameter defaults of Build and the outline
        /// helpers.
        /// </summary>
        public const double DefaultShsSizeMm = 80.0;
        public const double DefaultShsWallMm = 5.0;
        public const double DefaultBasePlateSizeMm = 200.0;
        public const double DefaultBasePlateThicknessMm = 10.0;
        public const double DefaultEndPlateWidthMm = 220.0;
        public const double DefaultEndPlateHeightMm = 120.0;
        public const double DefaultEndPlateThicknessMm = 10.0;
        public const double DefaultEndPlateBelowStringerMm = 0.0;

        /// <param name="atLandingEnd">
        /// 为 true 时柱靠平台末端放置（头板边再让 10 mm），放不下则仍取平台中点。
        /// </param>
        public static IReadOnlyList<LandingSupportColumnSpec> Build(NosingLayout layout,
            double stringerThicknessMm = 10.0,
            double stringerDepthMm = 250.0,
            double noseOffsetUpMm = 15.0,
            double shsSizeMm = DefaultShsSizeMm,
            double shsWallMm = DefaultShsWallMm,
            double basePlateSizeMm = DefaultBasePlateSizeMm,
            double basePlateThicknessMm = DefaultBasePlateThicknessMm,
            double endPlateWidthMm = DefaultEndPlateWidthMm,
            double endPlateHeightMm = DefaultEndPlateHeightMm,
            double endPlateThicknessMm = DefaultEndPlateThicknessMm,
            double endPlateBelowStringerMm = DefaultEndPlateBelowStringerMm,
            bool atLandingEnd = false)
        {
            ArgumentNullException.ThrowIfNull(layout);
            if (stringerThicknessMm <= 0)
                throw new ArgumentOutOfRangeException(nameof(stringerThicknessMm));
            if (stringerDepthMm <= 0)
                throw new ArgumentOutOfRangeException(nameof(stringerDepthMm));
            if (noseOffsetUpMm < 0 || noseOffsetUpMm >= stringerDepthMm)
                throw new ArgumentOutOfRangeException(nameof(noseOffsetUpMm));
            if (shsSizeMm <= 0)
                throw new ArgumentOutOfRangeException(nameof(shsSizeMm));
            // The wall must be less than half the section size or the tube would be solid; with an
            // 80 mm section, 5 mm passes and 40 mm is rejected.
            if (shsWallMm <= 0 || shsWallMm >= shsSizeMm * 0.5)
                throw new ArgumentOutOfRangeException(nameof(shsWallMm));
            if (basePlateSizeMm <= 0)
                throw new ArgumentOutOfRangeException(nameof(basePlateSizeMm));
            if (basePlateThicknessMm <= 0)
                throw new ArgumentOutOfRangeException(nameof(basePlateThicknessMm));
            // All three end plate sizes share one check and report under the width's name.
            if (endPlateWidthMm <= 0 || endPlateHeightMm <= 0 || endPlateThicknessMm <= 0)
                throw new ArgumentOutOfRangeException(nameof(endPlateWidthMm));
            if (endPlateBelowStringerMm < 0)
                throw new ArgumentOutOfRangeException(nameof(endPlateBelowStringerMm));

            // Unmatched entries in the longer list are ignored.
            int n = Math.Min(
                layout.IntermediateLandingStartsLeft.Count,
                layout.IntermediateLandingEndsLeft.Count);
            if (n == 0)
                return Array.Empty<LandingSupportColumnSpec>();

            double noseOffsetDown =
                StringerPlateCalculator.NoseOffsetDownMm(stringerDepthMm, noseOffsetUpMm);
            double fflZ = layout.InsertionZ;
            // The footprint is the stair width plus one stringer thickness per side; InsertionY 0,
            // width 1000, thickness 10 gives Y from -10 to 1010.
            double footprintYMin = layout.InsertionY - stringerThicknessMm;
            double footprintYMax = layout.InsertionY + layout.StairWidthMm + stringerThicknessMm;
            // Two columns are added per landing.
            var list = new List<LandingSupportColumnSpec>(n * 2);
            for (int i = 0; i < n; i++)
            {
                NosingPoint startLeft = layout.IntermediateLandingStartsLeft[i];
                NosingPoint endLeft = layout.IntermediateLandingEndsLeft[i];
                double midLandingX = StringerPlateCalculator.MidLandingX(startLeft, endLeft);

                // The column moves to half the end plate width plus 10 mm short of the landing
                // end. With a 220 mm plate that is 120 mm, so a landing from X 1000 to 2000 puts
                // it at 1880. If that point would fall closer than 120 mm to the start, the
                // midpoint is kept.
                if (atLandingEnd)
                {
                    const double dzMargin = 10.0;
                    double edgeOffset = endPlateWidthMm * 0.5 + dzMargin;
                    double endX = endLeft.X - edgeOffset;
                    if (endX >= startLeft.X + edgeOffset)
                        midLandingX = endX;
                }
                // Only the start point's Z is used, so both columns of a landing share every
                // vertical value.
                double zNosing = startLeft.Z - noseOffsetDown;
                // The column starts on top of the base plate, which rests on the floor level.
                double columnBottomZ = fflZ + basePlateThicknessMm;
                double endPlateBottomZ = zNosing - endPlateBelowStringerMm;
                // The column top is flush with the top of the end plate, whose bottom sits
                // endPlateBelowStringerMm below the nosing line.
                double columnTopZ = endPlateBottomZ + endPlateHeightMm;
                // At least 1 mm of column is required; the message numbers landings from 1.
                if (columnTopZ <= columnBottomZ + 1.0)
                    throw new InvalidOperationException(
                        $"Landing {i + 1} support column height too small " +
                        $"(top={columnTopZ:0.#}, bottom={columnBottomZ:0.#}).");

                // Left is added before right, so each landing's pair sits together in list order.
                foreach (bool isLeft in new[] { true, false })
                {
                    double innerY = StairLookingUp.InnerY(layout, isLeft);
                    // The end plate is centred half its thickness inboard of the stringer face.
                    // The column centre is a full plate thickness plus half the section further
                    // in, 10 + 40 = 50 mm with the defaults.
                    double endPlateMidY =
                        innerY + StairLookingUp.InboardSign(isLeft) * (endPlateThicknessMm * 0.5);
                    double columnCenterY =
                        innerY + StairLookingUp.InboardSign(isLeft) *
                            (endPlateThicknessMm + shsSizeMm * 0.5);

                    list.Add(new LandingSupportColumnSpec
                    {
                        LandingIndex = i,
                        IsLeft = isLeft,
                        CenterX = midLandingX,
                        CenterY = columnCenterY,
                        ColumnBottomZ = columnBottomZ,
                        ColumnTopZ = columnTopZ,
                        ShsSizeMm = shsSizeMm,
                        ShsWallMm = shsWallMm,
                        BasePlateXy = BuildBasePlateOutlineInFootprint(
                            midLandingX, columnCenterY, basePlateSizeMm,
                            footprintYMin, footprintYMax),
                        BasePlateThicknessMm = basePlateThicknessMm,
                        FflZ = fflZ,
                        EndPlateXz = BuildEndPlateOutline(midLandingX, endPlateBottomZ,
                            endPlateWidthMm, endPlateHeightMm),
                        EndPlateMidY = endPlateMidY,
                        EndPlateThicknessMm = endPlateThicknessMm,
                        StringerContactFaceY = innerY
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// 底板 XY：以柱中心为准，超出梯段 Y 范围时平移进范围内。
        /// 范围比底板窄则抛错——绝不静默截矩形、改几何形状。
        /// </summary>
        public static IReadOnlyList<ColumnPlatePoint> BuildBasePlateOutlineInFootprint(
            double centerX,
            double columnCenterY,
            double sizeMm,
            double footprintYMin,
            double footprintYMax)
        {
            if (sizeMm <= 0) throw new ArgumentOutOfRangeException(nameof(sizeMm));
            // The 1e-6 tolerance lets a plate exactly as wide as the footprint pass.
            if (footprintYMax - footprintYMin < sizeMm - 1e-6)
                throw new InvalidOperationException(
                    $"Base plate {sizeMm:0.#} wider than stair footprint " +
                    $"Y[{footprintYMin:0.#}…{footprintYMax:0.#}].");

            double half = sizeMm * 0.5;
            double cy = columnCenterY;
            // The plate is moved, not resized. In footprint -10…1010, a 200 mm plate at Y 50 would
            // reach -50, so its centre moves to 90. The width check above means both shifts cannot
            // apply at once.
            if (cy - half < footprintYMin) cy = footprintYMin + half;
            if (cy + half > footprintYMax) cy = footprintYMax - half;

            return BuildBasePlateOutline(centerX, cy, sizeMm);
        }

        /// <summary>柱底板水平矩形顶点，已由调用方完成 X/Y 安放。</summary>
        public static IReadOnlyList<ColumnPlatePoint> BuildBasePlateOutline(
            double centerX,
            double centerY,
            double sizeMm = DefaultBasePlateSizeMm)
        {
            // Corners start at minimum X and Y and turn counter-clockwise when X points right and
            // Y up.
            double h = sizeMm * 0.5;
            return new[]
            {
                new ColumnPlatePoint(centerX - h, centerY - h),
                new ColumnPlatePoint(centerX + h, centerY - h),
                new ColumnPlatePoint(centerX + h, centerY + h),
                new ColumnPlatePoint(centerX - h, centerY + h)
            };
        }

        /// <summary>头板矩形顶点（XZ，X×Z），自底边 zBottom 向上。</summary>
        public static IReadOnlyList<ColumnPlatePointXz> BuildEndPlateOutline(
            double centerX,
            double zBottom,
            double widthMm = DefaultEndPlateWidthMm,
            double heightMm = DefaultEndPlateHeightMm)
        {
            // Same corner order in X and Z: bottom edge first, with the plate rising heightMm from
            // zBottom.
            double hw = widthMm * 0.5;
            double zTop = zBottom + heightMm;
            return new[]
            {
                new ColumnPlatePointXz(centerX - hw, zBottom),
                new ColumnPlatePointXz(centerX + hw, zBottom),
                new ColumnPlatePointXz(centerX + hw, zTop),
                new ColumnPlatePointXz(centerX - hw, zTop)
            };
        }
    }
}
