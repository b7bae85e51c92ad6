namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>A pipe passthrough.</summary>
    public class BlockPipePassthrough : BlockPipe
    {
    }
}
