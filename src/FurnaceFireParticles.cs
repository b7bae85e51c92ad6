/*
 * Spawns a column of fire particles at a block by reusing the game's shared Entity fire particle
 * templates. Particle quantity and upward speed are scaled by the caller's multipliers.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace IndustrialStory
{
    internal static class FurnaceFireParticles
    {
        public static void SpawnFireColumn(
            IWorldAccessor world,
            BlockPos pos,
            float quantityMul = 1f,
            float upVel = 1f)
        {
            Random rand = world.Rand;
            // Each pass spawns once from a template picked at random from 0 to Length, then
            // clamped. This makes the last template twice as likely; with 3 templates, for
            // example, Next(4) yields 0 to 3, and both 2 and 3 map to index 2.
            for (int i = 0; i < Entity.FireParticleProps.Length; i++)
            {
                int index = Math.Min(
                    Entity.FireParticleProps.Length - 1,
                    rand.Next(Entity.FireParticleProps.Length + 1));
                AdvancedParticleProperties props =
                    Entity.FireParticleProps[index];
                // Quantity is sqrt(0.5 * factor) / 6 * quantityMul, where factor is 5 for template
                // 1, 0.5 for template 0 and 0.6 otherwise. For template 1 that is about 1.58 / 6,
                // roughly 0.26 per unit of multiplier.
                props.Quantity.avg = GameMath.Sqrt(
                        0.5f *
                        (index switch
                        {
                            1 => 5,
                            0 => 0.5f,
                            _ => 0.6f
                        })) /
                    6 *
                    quantityMul;
                // Particles start at the block centre and spread almost a full block on each axis
                // through the PosOffset variances set below.
                props.basePos.Set(
                    pos.X + 0.5,
                    pos.InternalY + 0.5,
                    pos.Z + 0.5);
                // Upward speed ranges from 0.5 to 1.0 times upVel, while sideways speeds range
                // from -0.25 to 0.25.
                props.Velocity[1].avg =
                    (float)(0.5 + 0.5 * rand.NextDouble()) * upVel;
                props.Velocity[0].avg = (float)(rand.NextDouble() - 0.5) / 2;
                props.Velocity[2].avg = (float)(rand.NextDouble() - 0.5) / 2;
                props.PosOffset[0].var = 0.49f;
                props.PosOffset[1].var = 0.5f;
                props.PosOffset[2].var = 0.49f;
                world.SpawnParticles(props);
            }
        }
    }
}
