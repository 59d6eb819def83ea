/*
 * Declares, under a fixed GUID, the COM-visible contract that KNmPrenc implements; array-like
 * arguments are typed object so COM variants can pass through, and several results return through
 * out parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmPrencBD
{
    [Guid("0C161A29-E1B2-478D-868B-E89A76BAA8BF")]
    [ComVisible(true)]
    public interface IKNmPrenc
    {
        /// <summary>
        /// In KNmPrenc this has to be called before any other member, since it creates the service
        /// channel.
        /// </summary>
        void Set_Appserver(string server, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
