/*
 * Declares eleven Situacao states, ranging from Valida through FormatoDesconhecido.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElbeBex.Services;

public enum Situacao
{
    /// <summary>
    /// Valida is the first member, so default(Situacao) and zero both mean Valida.
    /// </summary>
    Valida,
    SemLicenca,
    AssinaturaInvalida,
    OutroSoftware,
    OutroComputador,
    Vencida,
    RenovacaoAtrasada,
    Revogada,
    NaoAtivadaNoServidor,
    RelogioAtrasado,
    FormatoDesconhecido
}
