/*
 * Five string properties for a license record; MaxLicense and Valida are kept as text rather than
 * numbers or flags.
 */
namespace VelreRa
{
    public class ProductKeyLicense
    {
 
        public string Proposta { get; set; }
        public string Cliente { get; set; }
        public string MaxLicense { get; set; }
        public string Key { get; set; }
        public string Valida { get; set; }
    }
}
