namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>A pipe valve.</summary>
    public class BlockPipeValve : BlockPipe
    {
    }
}
