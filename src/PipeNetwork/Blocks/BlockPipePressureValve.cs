namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>A pipe pressure valve.</summary>
    public class BlockPipePressureValve : BlockPipe
    {
    }
}
