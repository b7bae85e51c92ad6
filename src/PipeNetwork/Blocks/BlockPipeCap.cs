namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>A pipe cap.</summary>
    public class BlockPipeCap : BlockPipe
    {
    }
}
