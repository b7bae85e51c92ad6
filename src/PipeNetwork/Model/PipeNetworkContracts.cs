/*
 * Enums for the phase of a pipe medium and the reasons a pipe transfer is rejected.
 */
namespace IndustrialStory.PipeNetwork.Model;

public enum PipeMediumPhase { Gas, Liquid }

public enum PipeTransferRejection
{
    None, NoNetwork, UnknownMedium, IncompatibleMedium, WrongPhase,
    NoCapacity, NoStoredVolume, FlowLimited, PressureLimited
}
