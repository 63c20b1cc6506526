namespace MeldeRel.Core.Sessao;

public sealed partial class MonitorDeBatimento
{
    // Só há hora do último recebido com o canal aberto: CanalAbriu marca, CanalFechou apaga.
    private bool Vigiando => _ultimoRecebido is not null;
}
