/*
 * Stand-in for AutoCAD's hidden-line engine (the ObjectARX module AsdkHlrApi24.dbx, a renderer).
 * DynamicLinker.LoadModule registers it with the native projection bridge (CBProjectionBridge.dll,
 * stubs/ProjectionBridge), which forwards CbProjectionProject and CbProjectionSource to it. It
 * computes no hidden lines: it copies each selected curve, and the curves inside selected block
 * references transformed, into the target block with the requested colour and linetype (-1 and
 * null keep the source's), counts them all visible and none hidden, and records for each copy its
 * source layer and outer block reference (zero for loose objects).
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class HiddenLineEngine
    {
        delegate int ProjectHandler(IntPtr ids, int count, IntPtr targetId, IntPtr target, IntPtr direction, int showHidden, int tangents,
            short foregroundColor, short hiddenColor, IntPtr foregroundType, IntPtr hiddenType, out int visible, out int hidden, IntPtr error, int capacity);
        delegate int SourceHandler(IntPtr result, out IntPtr layer, out IntPtr block);

        [DllImport("CBProjectionBridge.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void CbProjectionRegister(ProjectHandler project, SourceHandler source);

        /// <summary>Kept in fields, so the collector never frees what the native bridge calls.</summary>
        static ProjectHandler project;
        static SourceHandler source;
        static readonly Dictionary<long, KeyValuePair<ObjectId, ObjectId>> provenance = new Dictionary<long, KeyValuePair<ObjectId, ObjectId>>();

        internal static void Register()
        {
            if (project != null) return;
            project = Project; source = Source;
            CbProjectionRegister(project, source);
        }

        static int Project(IntPtr ids, int count, IntPtr targetId, IntPtr target, IntPtr direction, int showHidden, int tangents,
            short foregroundColor, short hiddenColor, IntPtr foregroundType, IntPtr hiddenType, out int visible, out int hidden, IntPtr error, int capacity)
        {
            visible = hidden = 0;
            try
            {
                var selected = new IntPtr[count];
                Marshal.Copy(ids, selected, 0, count);
                var block = (BlockTableRecord)new ObjectId(targetId).Object;
                foreach (IntPtr id in selected)
                {
                    var entity = new ObjectId(id).Object as Entity;
                    if (entity != null && !entity.IsErased)
                        visible += Copy(entity, Matrix3d.Identity, entity is BlockReference ? entity.ObjectId : ObjectId.Null, block, foregroundColor, new ObjectId(foregroundType));
                }
                return 0;
            }
            catch (System.Exception exception)
            {
                char[] text = (exception.Message + "\0").ToCharArray();
                Marshal.Copy(text, 0, error, Math.Min(text.Length, capacity));
                return 1;
            }
        }

        static int Copy(Entity entity, Matrix3d transform, ObjectId outer, BlockTableRecord block, short color, ObjectId linetype)
        {
            if (entity is BlockReference reference)
            {
                int copied = 0;
                foreach (ObjectId id in (BlockTableRecord)reference.BlockTableRecord.Object)
                    copied += Copy((Entity)id.Object, transform * reference.BlockTransform, outer, block, color, linetype);
                return copied;
            }
            if (!(entity is Curve)) return 0;
            var curve = (Curve)entity.Clone();
            curve.TransformBy(transform);
            if (color != -1) curve.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
            if (!linetype.IsNull) curve.LinetypeId = linetype;
            block.AppendEntity(curve);
            provenance[curve.ObjectId.OldIdPtr.ToInt64()] = new KeyValuePair<ObjectId, ObjectId>(entity.LayerId, outer);
            return 1;
        }

        static int Source(IntPtr result, out IntPtr layer, out IntPtr block)
        {
            layer = block = IntPtr.Zero;
            if (!provenance.TryGetValue(result.ToInt64(), out KeyValuePair<ObjectId, ObjectId> found)) return 0;
            layer = found.Key.OldIdPtr; block = found.Value.OldIdPtr;
            return 1;
        }
    }
}
