/*
 * Outcome of a transfer request: litres asked for, litres moved and a rejection reason.
 */
namespace IndustrialStory.PipeNetwork.Model;

public readonly record struct PipeTransferResult(
    double RequestedLitres,
    double TransferredLitres,
    PipeTransferRejection Rejection)
{
    /// <summary>
    /// Any positive amount counts, so partial transfers succeed.
    /// </summary>
    public bool Succeeded => TransferredLitres > 0;

    public static PipeTransferResult Reject(
        double requestedLitres,
        PipeTransferRejection rejection) => new(
        requestedLitres,
        0,
        rejection);
}
