/*
 * Plain data holders with public get/set properties and no logic: a client context that nests
 * personal details, and a configuration object with connection strings plus lists of pause reasons
 * and transfer entries.
 */
using System.Collections.Generic;

namespace VelreRa.Avaya
{
    public class Dados
    {
        public string Nome { get; set; }
        public string Telefone { get; set; }
        public string CPF { get; set; }

    }

    public class ClientContext
    {
        public string clienteId { get; set; }
        public string aplicacaoOrigem { get; set; }
        public Dados dados { get; set; }
    }

    public class ConfigAvaya
    {
        public string aesip { get; set; }
        /// <summary>
        /// The port is kept as a string, not a number, so any numeric use needs a conversion first.
        /// </summary>
        public string aesport { get; set; }
        public string aeslogin { get; set; }
        public string aespassword { get; set; }
        public string cm { get; set; }

        public string cm_name { get; set; }
        public string ProductKey { get; set; }
        /// <summary>
        /// Both lists stay null until assigned, because no default empty list is created here.
        /// </summary>
        public List<PauseReason> PauseReasons { get; set; }
        public List<MatrizTransf> MatrizTransf { get; set; }

    }

    public class PauseReason
    {
        public string reason { get; set; }
        public string id { get; set; }
    }

    public class MatrizTransf
    {
        public string destino { get; set; }
        public string id { get; set; }
    }
}
