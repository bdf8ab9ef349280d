using System.Collections.Generic;
using JaldaTec.Contracts;
using JaldaTec.Loader;

namespace JaldaTec.Market
{
    /// <summary>Cầu nối rất mỏng: cờ đối tượng của Rhino (ObjectType) ↔ kiểu chọn ngữ nghĩa của máy chủ.</summary>
    public static class SelectionKindMap
    {
        /// <summary>
        /// Each constant is a single bit, so masks can be combined and tested independently. The
        /// order of the Map calls never changes the result.
        /// </summary>
        private const uint RhPoint = 1u;
        private const uint RhPointSet = 2u;
        private const uint RhCurve = 4u;
        private const uint RhSurface = 8u;
        private const uint RhBrep = 16u;
        private const uint RhMesh = 32u;
        private const uint RhLight = 256u;
        private const uint RhAnnotation = 512u;
        private const uint RhInstanceReference = 4096u;
        private const uint RhTextDot = 8192u;
        private const uint RhHatch = 65536u;
        private const uint RhExtrusion = 1073741824u;
        private const uint RhSubD = 262144u;

        public static ModuleSelectionKind FromRhino(uint objectType)
        {
            // Zero short-circuits to None, never to Other.
            if (objectType == 0) return ModuleSelectionKind.None;
            var kinds = ModuleSelectionKind.None;
            // Collects every flag that has a mapping, so any bits left over mark Other. For
            // example, objectType 4 | 128 gives Curve plus Other, because 128 has no entry.
            var recognized = 0u;
            Map(RhPoint, ModuleSelectionKind.Point);
            Map(RhPointSet, ModuleSelectionKind.PointCloud);
            Map(RhCurve, ModuleSelectionKind.Curve);
            Map(RhSurface, ModuleSelectionKind.Surface);
            Map(RhBrep, ModuleSelectionKind.Brep);
            Map(RhMesh, ModuleSelectionKind.Mesh);
            Map(RhSubD, ModuleSelectionKind.SubD);
            Map(RhExtrusion, ModuleSelectionKind.Extrusion);
            Map(RhLight, ModuleSelectionKind.Light);
            Map(RhInstanceReference, ModuleSelectionKind.Block);
            Map(RhHatch, ModuleSelectionKind.Section);     // hatch thuộc loại annotation nhưng nghĩa là "mặt cắt"
            Map(RhAnnotation, ModuleSelectionKind.Annotation);
            Map(RhTextDot, ModuleSelectionKind.Annotation);
            // Thứ không nhận ra vẫn bị tính là thứ khác — KHÔNG bỏ qua,
            // vì chọn một thứ lạ cùng với thứ phải bỏ qua là đúng cái lỗi "chọn xong mà đi xuống vẫn chặn".
            if ((objectType & ~recognized) != 0) kinds |= ModuleSelectionKind.Other;
            return kinds;

            void Map(uint flag, ModuleSelectionKind kind)
            {
                if ((objectType & flag) == 0) return;
                kinds |= kind;
                recognized |= flag;
            }
        }

        /// <summary>Kiểu chọn → cờ ObjectType của Rhino, để quét tiền kiểm và lọc lúc bấm.</summary>
        public static uint ToRhino(ModuleSelectionKind kinds)
        {
            uint flags = 0;
            Map(ModuleSelectionKind.Point, RhPoint);
            Map(ModuleSelectionKind.PointCloud, RhPointSet);
            Map(ModuleSelectionKind.Curve, RhCurve);
            Map(ModuleSelectionKind.Surface, RhSurface);
            Map(ModuleSelectionKind.Brep, RhBrep);
            Map(ModuleSelectionKind.Mesh, RhMesh);
            Map(ModuleSelectionKind.SubD, RhSubD);
            Map(ModuleSelectionKind.Extrusion, RhExtrusion);
            Map(ModuleSelectionKind.Light, RhLight);
            Map(ModuleSelectionKind.Block, RhInstanceReference);
            Map(ModuleSelectionKind.Section, RhHatch);
            // Annotation maps back to both flags. A TextDot-only selection therefore widens to
            // annotations plus text dots after a round trip.
            Map(ModuleSelectionKind.Annotation, RhAnnotation | RhTextDot);
            // This check runs after all the mappings, so Other discards flags that were already
            // collected. The result is 0 even when other kinds are also set.
            if ((kinds & ModuleSelectionKind.Other) != 0) return 0;   // có "khác" ⇒ chấp nhận mọi thứ
            return flags;

            void Map(ModuleSelectionKind kind, uint flag)
            {
                if ((kinds & kind) != 0) flags |= flag;
            }
        }

        /// <summary>Kiểu chọn dạng chữ, cắm vào biển chỉ dẫn — để người ta biết mình đang bị yêu cầu chọn GÌ.</summary>
        public static string Display(ModuleSelectionKind kinds)
        {
            if (kinds == ModuleSelectionKind.None) return UiText.L("chưa chọn gì");
            var parts = new List<string>();
            // The order of the Add calls fixes the order of the displayed list, whatever the
            // enum's bit order.
            void Add(ModuleSelectionKind kind, string text)
            {
                if ((kinds & kind) != 0) parts.Add(text);
            }
            Add(ModuleSelectionKind.Curve, UiText.L("đường cong"));
            Add(ModuleSelectionKind.Surface, UiText.L("mặt"));
            Add(ModuleSelectionKind.Brep, UiText.L("khối"));
            Add(ModuleSelectionKind.Extrusion, UiText.L("khối đùn"));
            // "SubD" is shown as is, without going through UiText.L.
            Add(ModuleSelectionKind.SubD, "SubD");
            Add(ModuleSelectionKind.Mesh, UiText.L("lưới"));
            Add(ModuleSelectionKind.Point, UiText.L("điểm"));
            Add(ModuleSelectionKind.PointCloud, UiText.L("đám mây điểm"));
            Add(ModuleSelectionKind.Section, UiText.L("mặt cắt"));
            Add(ModuleSelectionKind.Block, UiText.L("block"));
            Add(ModuleSelectionKind.Annotation, UiText.L("ghi chú"));
            Add(ModuleSelectionKind.Light, UiText.L("đèn"));
            Add(ModuleSelectionKind.Other, UiText.L("khác"));
            // This fallback covers kinds whose only set bits have no label here, so they read as
            // nothing selected.
            return parts.Count > 0 ? string.Join(", ", parts) : UiText.L("chưa chọn gì");
        }
    }
}
