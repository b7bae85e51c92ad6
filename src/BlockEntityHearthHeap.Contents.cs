using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    public partial class BlockEntityHearthHeap : BlockEntity
    {
        /// <summary>
        /// The contents as meshes: each stack's own shape at a quarter of its size, four by four in layers
        /// from the recessed hearth floor up. A stack whose shape does not load is left out.
        /// </summary>
        public IEnumerable<MeshData> BuildContentsMeshes()
        {
            for (int i = 0; i < contents.Count; i++)
            {
                CollectibleObject obj = contents[i]?.Collectible;
                AssetLocation shapeBase = ((obj as Item)?.Shape ?? (obj as Block)?.Shape)?.Base;
                // The item or block shape path is turned into the asset path "shapes/<path>.json".
                Shape shape = shapeBase == null ? null : Shape.TryGet(capi, shapeBase.CopyWithPath("shapes/" + shapeBase.Path + ".json"));
                if (shape == null) continue;
                capi.Tesselator.TesselateShape("hearthheap", shape, out MeshData mesh, new DisplayItemTextureSource(capi, obj, shape));
                // Four across in x, four deep in z, and a new layer every 16. For example, i = 21
                // gives x = 0.25, z = 0.25, y = RecessY + 0.25.
                yield return mesh.Scale(new Vec3f(), 0.25f, 0.25f, 0.25f).Translate(i % 4 * 0.25f, RecessY + i / 16 * 0.25f, i / 4 % 4 * 0.25f);
            }
        }

        /// <summary>
        /// Puts the heap's molten state in line before the furnace taps it: molten metal of a known metal
        /// makes it a smelting heap, molten pig iron a puddling one, and a heap with nothing left resets.
        /// </summary>
        public void SynchronizeMoltenState()
        {
            // Snapshot taken before the update, so MarkDirty runs only when the category or metal
            // actually changes, including a change made by the reset.
            var before = (category, moltenMetal);
            if (moltenUnits > 0 && moltenMetal != null) category = HearthSlotCategory.Smelt;
            else if (moltenIngots > 0) (category, moltenMetal) = (HearthSlotCategory.Puddle, "pigiron");
            // Runs after the category is set, so a heap with nothing left ends up reset whatever
            // was set above.
            ResetIfEmpty();
            if (before != (category, moltenMetal)) MarkDirty();
        }
    }
}
