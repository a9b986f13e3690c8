/*
 * Carries two strings, strCN and strprimarycategory, as a parameter object with no behavior.
 */
namespace VelreRa
{
    public class UpdateMailingParameters
    {

        public string strCN { get; set; }
        public string strprimarycategory { get; set; }

    }
}
