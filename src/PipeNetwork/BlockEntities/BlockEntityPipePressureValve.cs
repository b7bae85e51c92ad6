namespace IndustrialStory.PipeNetwork.BlockEntities
{
    /// <summary>The block entity of a pipe pressure valve.</summary>
    public class BlockEntityPipePressureValve : BlockEntityPipe
    {
    }
}
