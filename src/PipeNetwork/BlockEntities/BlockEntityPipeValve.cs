namespace IndustrialStory.PipeNetwork.BlockEntities
{
    /// <summary>The block entity of a pipe valve.</summary>
    public class BlockEntityPipeValve : BlockEntityPipe
    {
    }
}
