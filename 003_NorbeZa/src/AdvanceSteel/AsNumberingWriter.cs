/*
 * Writes a numbering plan onto an Advance Steel atom: single-part, main-part/assembly and
 * preliminary marks, with their numbering and BOM flags. Apply first sets main-part flags and
 * clears lot ticks. It then writes or clears each channel, applies location identity, repeats the
 * flags and flushes with WriteToDb. Atoms that are not fragile get a second flag pass, a second
 * flush and markChanged. Bolt patterns and special parts always take the fragile path and skip
 * flags and location identity. Mark writes go through reflection by property name and through
 * typed setters, and failures there are swallowed.
 */
using System;
using System.Reflection;
using AS = Autodesk.AdvanceSteel;

namespace NorbeZa.AdvanceSteel
{
    /// <summary>
    /// Applies a NumberingModel plan onto an Advance Steel atom.
    /// </summary>
    public static class AsNumberingWriter
    {
        /// <summary>
        /// Per-part instruction from the caller. The Write* switches pick which channels Apply
        /// touches, and a switched-on channel with a blank mark is cleared rather than skipped.
        /// </summary>
        public sealed class Plan
        {
            public bool WriteSingle { get; init; }
            public bool WriteMain { get; init; }
            public bool WritePreliminary { get; init; }
            public string SingleMark { get; init; } = "";
            public string MainPartMark { get; init; } = "";
            public string PreliminaryMark { get; init; } = "";
            public AsNumberingMode Mode { get; init; }
            public string Handle { get; init; } = "";
            /// <summary>
            /// Defaults to true, so unless set otherwise hasParentAssembly passed to
            /// ApplyMainPartFlags is false.
            /// </summary>
            public bool IsOwnAssemblyRoot { get; init; } = true;
            public bool SkipMainPartFlags { get; init; }
            public bool SkipLocationIdentity { get; init; }
            /// <summary>Many small native writes — safe on huge plates.</summary>
            public bool FragileWrite { get; init; }
        }

        /// <returns>True if any metadata was applied.</returns>
        public static bool Apply(AS.ConstructionTypes.AtomicElement atom, Plan plan)
        {
            if (atom is null) return false;
            var wrote = false;

            // ScrewBoltPattern and SpecialPart atoms turn on all three guards whatever the plan
            // says.
            var skipMainFlags = plan.SkipMainPartFlags
                || atom is AS.Modelling.ScrewBoltPattern
                || atom is AS.Modelling.SpecialPart;
            var skipLocation = plan.SkipLocationIdentity
                || atom is AS.Modelling.ScrewBoltPattern
                || atom is AS.Modelling.SpecialPart;
            var fragile = plan.FragileWrite
                || atom is AS.Modelling.ScrewBoltPattern
                || atom is AS.Modelling.SpecialPart;

            if (!skipMainFlags)
            {
                // Main-part flags are applied both before and after the mark writes. hasParentAssembly
                // is true only for a part that is not its own assembly root and has a main mark.
                AsNumberingNativeSync.ApplyMainPartFlags(
                    atom,
                    plan.IsOwnAssemblyRoot,
                    hasParentAssembly: !plan.IsOwnAssemblyRoot && !string.IsNullOrWhiteSpace(plan.MainPartMark));
            }

            // BOM / fabrication Parts List and PDF treat these lot ticks as positive markers.
            // Never seed TracePieceMark*/BrokenMemberMark* from custom LA-* marks on sub-parts.
            if (!skipLocation)
                AsNumberingNativeSync.ClearLotPhaseNumberingTicks(atom);

            // Child atoms: single + main + prelim (matches AS 2017 "Part and all parts within")
            if (plan.WriteSingle)
            {
                if (!string.IsNullOrWhiteSpace(plan.SingleMark))
                {
                    TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForNumbering), 1);
                    TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForBOM), 1);
                    // Each mark goes in twice: by name through reflection, then through the typed
                    // setters below. Either route succeeding sets wrote.
                    wrote |= WritePrefixNumber(atom, plan.SingleMark, "SinglePartPrefix", "SinglePartNumber");
                    // Only the number half is written as the position number. For an int-typed
                    // property, TrySet parses it, and a non-numeric half makes that write fail
                    // quietly.
                    wrote |= TrySet(atom, "SinglePartPositionNumber", NumberOf(plan.SingleMark));
                    // If a typed setter throws, the setters before it stay applied and wrote keeps
                    // what the reflection writes reported.
                    try
                    {
                        atom.SinglePartPrefix = PrefixOf(plan.SingleMark);
                        atom.SinglePartNumber = NumberOf(plan.SingleMark);
                        wrote = true;
                    }
                    catch { /* strict getters */ }
                }
                else
                {
                    // With WriteSingle on and a blank mark, the channel is wiped, including its
                    // numbering and BOM flags.
                    wrote |= ClearSingle(atom);
                }
            }

            if (plan.WriteMain)
            {
                if (!string.IsNullOrWhiteSpace(plan.MainPartMark))
                {
                    TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForNumbering), 1);
                    TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForBOM), 1);
                    TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.AssemblyUsedForNumbering), 1);
                    wrote |= WritePrefixNumber(atom, plan.MainPartMark, "MainPartPrefix", "MainPartNumber");
                    wrote |= TrySet(atom, "MainPartPositionNumber", NumberOf(plan.MainPartMark));
                    // The whole trimmed main mark becomes the Assembly value, not just its number.
                    wrote |= TrySet(atom, "Assembly", plan.MainPartMark.Trim());
                    try
                    {
                        atom.MainPartPrefix = PrefixOf(plan.MainPartMark);
                        atom.MainPartNumber = NumberOf(plan.MainPartMark);
                        atom.Assembly = plan.MainPartMark.Trim();
                        wrote = true;
                    }
                    catch { /* strict getters */ }
                }
                else
                {
                    wrote |= ClearMain(atom);
                }
            }

            // Preliminary is cleared both when its mark is blank and when the plan does not write
            // it. Fragile writes skip both clears and leave existing preliminary values as they
            // are.
            if (plan.WritePreliminary)
            {
                if (!string.IsNullOrWhiteSpace(plan.PreliminaryMark))
                {
                    TrySetFlag(atom, "PreliminaryPartUsedForNumbering", 1);
                    wrote |= WritePrefixNumber(atom, plan.PreliminaryMark, "PreliminaryPartPrefix", "PreliminaryPartNumber");
                }
                else if (!fragile)
                {
                    wrote |= ClearPreliminary(atom);
                }
            }
            else if (!fragile)
            {
                wrote |= ClearPreliminary(atom);
            }

            if (!fragile)
            {
                // Fragile writes leave RoleUsedForNumbering alone. Non-fragile ones set it here
                // and again in the second pass.
                try { atom.RoleUsedForNumbering = 1; } catch { /* optional */ }
            }

            // Runs after the mark writes and uses the plan's mode and handle.
            if (!skipLocation)
                AsNumberingNativeSync.ApplyLocationIdentity(atom, plan.Mode, plan.Handle);

            // Repeats the first ApplyMainPartFlags call with the same arguments, now after marks
            // and location identity are written.
            if (!skipMainFlags)
            {
                AsNumberingNativeSync.ApplyMainPartFlags(
                    atom,
                    plan.IsOwnAssemblyRoot,
                    hasParentAssembly: !plan.IsOwnAssemblyRoot && !string.IsNullOrWhiteSpace(plan.MainPartMark));
            }

            // Per-part DB push — flush on every write so huge plates do not AV on one final flush.
            try { atom.WriteToDb(); } catch { }
            // Fragile atoms stop after this one flush: no second flag pass, no second WriteToDb
            // and no markChanged.
            if (fragile)
                return wrote;

            // Second pass (location + flags) — natural regen / undo show.
            if (plan.WriteSingle)
            {
                TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForNumbering), 1);
                TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForBOM), 1);
            }
            // Main flags are repeated only when a main mark exists, so a cleared main channel
            // keeps its zeroed flags.
            if (plan.WriteMain && !string.IsNullOrWhiteSpace(plan.MainPartMark))
            {
                TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForNumbering), 1);
                TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForBOM), 1);
                TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.AssemblyUsedForNumbering), 1);
            }
            // The second flush and markChanged(false) run only on the non-fragile path. Each
            // failure is swallowed, so wrote is still returned.
            try { atom.RoleUsedForNumbering = 1; } catch { }
            try { atom.WriteToDb(); } catch { }
            try { atom.markChanged(false); } catch { }

            return wrote;
        }

        /// <summary>
        /// Blanks the chosen channels without a plan, can reset location identity, then flushes.
        /// Unlike Apply, it leaves main-part flags and lot ticks alone, and the result reflects
        /// only the channel clears.
        /// </summary>
        public static bool ClearChannels(
            AS.ConstructionTypes.AtomicElement atom,
            bool single,
            bool main,
            bool preliminary,
            bool clearLocationIdentity,
            bool notifyMarkChanged = true)
        {
            if (atom is null) return false;
            var wrote = false;
            if (single) wrote |= ClearSingle(atom);
            if (main) wrote |= ClearMain(atom);
            if (preliminary) wrote |= ClearPreliminary(atom);

            if (clearLocationIdentity)
            {
                // Location identity is reset by applying EqualFabricationPart mode with an empty
                // handle. A failure here does not stop the flush below.
                try { AsNumberingNativeSync.ApplyLocationIdentity(atom, AsNumberingMode.EqualFabricationPart, ""); }
                catch { /* optional */ }
            }

            // DB pull is native-only — never call RepairNativeIdentity from C# (writing
            // BrokenMemberMarkPackage/mainpartflag from FilerObject corrupts AS).
            try { atom.WriteToDb(); } catch { }

            // Passing false skips only the markChanged notification; WriteToDb above has already
            // run.
            if (notifyMarkChanged)
            {
                try { atom.markChanged(false); } catch { }
            }

            return wrote;
        }

        /// <summary>
        /// Splits the mark with AsNamingMarks.SplitMark and writes each half by name through
        /// TrySet. Returns true if either write took.
        /// </summary>
        private static bool WritePrefixNumber(AS.ConstructionTypes.AtomicElement atom, string mark, string prefixProp, string numberProp)
        {
            var wrote = false;
            AsNamingMarks.SplitMark(mark, out var prefix, out var number);
            wrote |= TrySet(atom, prefixProp, prefix);
            wrote |= TrySet(atom, numberProp, number);
            return wrote;
        }

        /// <summary>
        /// Wipe any prior QTO marks the AS automatic algorithm (or another profile
        /// rule) stamped before we got here. Saved drawings otherwise carry ghost
        /// annotations.
        /// </summary>
        private static bool ClearSingle(AS.ConstructionTypes.AtomicElement atom)
        {
            // The result comes only from the reflective prefix/number clear. Clearing the position
            // number, the typed setters and the flags does not affect it.
            var wrote = ClearPrefixNumber(atom, "SinglePartPrefix", "SinglePartNumber");
            TrySet(atom, "SinglePartPositionNumber", "");
            try { atom.SinglePartPrefix = ""; } catch { }
            try { atom.SinglePartNumber = ""; } catch { }
            TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForNumbering), 0);
            TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForBOM), 0);
            return wrote;
        }

        private static bool ClearMain(AS.ConstructionTypes.AtomicElement atom)
        {
            // Same steps as ClearSingle, plus blanking Assembly and zeroing
            // AssemblyUsedForNumbering.
            var wrote = ClearPrefixNumber(atom, "MainPartPrefix", "MainPartNumber");
            TrySet(atom, "MainPartPositionNumber", "");
            TrySet(atom, "Assembly", "");
            try { atom.MainPartPrefix = ""; } catch { }
            try { atom.MainPartNumber = ""; } catch { }
            try { atom.Assembly = ""; } catch { }
            TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForNumbering), 0);
            TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForBOM), 0);
            TrySetFlag(atom, nameof(AS.ConstructionTypes.AtomicElement.AssemblyUsedForNumbering), 0);
            return wrote;
        }

        private static bool ClearPreliminary(AS.ConstructionTypes.AtomicElement atom)
        {
            // Preliminary has no typed setters here, so it is cleared only by name through
            // reflection.
            var wrote = ClearPrefixNumber(atom, "PreliminaryPartPrefix", "PreliminaryPartNumber");
            TrySetFlag(atom, "PreliminaryPartUsedForNumbering", 0);
            return wrote;
        }

        /// <summary>
        /// Blank every prefix/number pair for one AS mark channel (single /
        /// main assembly / preliminary).
        /// </summary>
        private static bool ClearPrefixNumber(AS.ConstructionTypes.AtomicElement atom, params string[] props)
        {
            var wrote = false;
            foreach (var prop in props)
                wrote |= TrySet(atom, prop, "");
            return wrote;
        }

        /// <summary>Read-only: will main-mark writes fan into the main assembly hierarchy?</summary>
        public static bool UsesOwnMainPartAssembly(string? assemblyPrefix) =>
            AsNumberingRules.UsesOwnMainPartAssembly(assemblyPrefix);

        /// <summary>Design-preliminary helper — keep in sync with <see cref="AsNumberingRules.DesignPreliminaryMark"/>.</summary>
        public static string? DesignPreliminaryMark(string singleMark) =>
            AsNumberingRules.DesignPreliminaryMark(singleMark);

        /// <summary>
        /// Each call splits the mark again and returns the half SplitMark gives back, which may be
        /// null.
        /// </summary>
        private static string? PrefixOf(string? mark)
        {
            AsNamingMarks.SplitMark(mark, out var prefix, out _);
            return prefix;
        }

        private static string? NumberOf(string? mark)
        {
            AsNamingMarks.SplitMark(mark, out _, out var number);
            return number;
        }

        /// <summary>Native-adjacent property write with CLR coercion (int props need int, not ValueType).</summary>
        private static bool TrySet(object target, string prop, object? value)
        {
            // Returns false when the property is missing, read-only or its setter throws. String
            // properties get ToString, with null becoming empty. For an int property "12" is
            // parsed to 12, while "12A" is passed through unchanged, so SetValue fails and false
            // is returned.
            try
            {
                var pi = target.GetType().GetProperty(prop);
                if (pi is null || !pi.CanWrite) return false;
                object? coerced = value;
                if (pi.PropertyType == typeof(string))
                    coerced = value?.ToString() ?? string.Empty;
                else if (pi.PropertyType == typeof(int) && value is string iss && int.TryParse(iss, out var iv))
                    coerced = iv;
                pi.SetValue(target, coerced);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Set AS part flags via reflection; short/int/bool-safe.</summary>
        private static void TrySetFlag(AS.ConstructionTypes.AtomicElement atom, string prop, int value)
        {
            // The reflective write converts to the property's type after unwrapping Nullable. For
            // example, 1 becomes true for bool or (short)1 for short, and any other type receives
            // the int unchanged.
            try
            {
                var pi = atom.GetType().GetProperty(prop);
                if (pi is null || !pi.CanWrite) return;
                var ut = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
                object coerced = value;
                if (ut == typeof(bool)) coerced = value != 0;
                else if (ut == typeof(short)) coerced = (short)value;
                else if (ut == typeof(byte)) coerced = (byte)value;
                else if (ut == typeof(int)) coerced = value;
                pi.SetValue(atom, coerced);
            }
            catch { }
            // The four single/main flags are then also set through typed properties.
            // AssemblyUsedForNumbering and PreliminaryPartUsedForNumbering rely on reflection
            // alone. Both attempts swallow errors, so callers cannot tell whether a flag stuck.
            try
            {
                if (prop == nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForNumbering)) atom.SinglePartUsedForNumbering = value;
                else if (prop == nameof(AS.ConstructionTypes.AtomicElement.SinglePartUsedForBOM)) atom.SinglePartUsedForBOM = value;
                else if (prop == nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForNumbering)) atom.MainPartUsedForNumbering = value;
                else if (prop == nameof(AS.ConstructionTypes.AtomicElement.MainPartUsedForBOM)) atom.MainPartUsedForBOM = value;
            }
            catch { }
        }
    }
}
