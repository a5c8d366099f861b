/*
 * Declares the manufacturer enum and a record naming an FPGA image.
 */
namespace AlgoFoundation
{
    public enum ManufacturerList { Macronix }

    public record AlgoVersioning(string FpgaImage);
}
