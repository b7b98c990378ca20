using System.Text;
using ElbeBex.Services;
using Xunit;

namespace ElbeBex.Tests;

/// <summary>A verificação de licença da partida (issue 2), como App a chama: nenhuma chave ou licença válida
/// é feita aqui. O arquivo fica em LocalApplicationData, já temporário (LibraryTests.TempUserData); o servidor
/// de ativação não resolve, e a verificação cai na licença guardada.</summary>
[Collection("Licença")]
public class LicenceTests
{
    static readonly string Arquivo = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvoTro", AtivacaoEvvoTro.Software, "licenca.json");

    static Task<ResultadoVerificacao> Verificar() => new AtivacaoEvvoTro(AppInfo.Version).RevalidarAsync();

    static string B64Url(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task NoStoredLicenceAnswersSemLicenca()
    {
        if (File.Exists(Arquivo)) File.Delete(Arquivo);
        var r = await Verificar();
        Assert.Equal(Situacao.SemLicenca, r.Situacao);
        Assert.False(r.Valida);
    }

    [Fact]
    public async Task StoredLicenceWithABadSignatureAnswersAssinaturaInvalida()
    {
        var token = B64Url("""{"v":1,"software":"bookscan"}""") + "." + B64Url("assinatura que não confere");
        Directory.CreateDirectory(Path.GetDirectoryName(Arquivo)!);
        File.WriteAllText(Arquivo, $$"""{"chave":"BSC-TESTE","licenca":"{{token}}","ultimo_uso":"2024-01-01T00:00:00Z"}""");
        try
        {
            var r = await Verificar();
            Assert.Equal(Situacao.AssinaturaInvalida, r.Situacao);
            Assert.False(r.Valida);
        }
        finally { File.Delete(Arquivo); }
    }

    [Fact]
    public void NormalizarChaveRefusesAWrongCheckCharacter()
    {
        // Das 32 letras finais possíveis para o mesmo corpo, no máximo uma é o verificador certo.
        const string alfabeto = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        Assert.InRange(alfabeto.Count(c => AtivacaoEvvoTro.NormalizarChave("BSC-7K3QF-9M2XW-4HTRB-8N6P" + c) != null), 0, 1);
    }
}
