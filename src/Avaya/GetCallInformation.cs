namespace VelreRa.Avaya
{
    /// <summary>
    /// Type of DMCCInterface's GetInformationLocal field, which nothing reads or sets.
    /// </summary>
    public class GetCallInformation
    {
    }
}
