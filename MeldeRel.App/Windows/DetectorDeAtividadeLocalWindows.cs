using System;
using System.Runtime.InteropServices;

namespace MeldeRel.Windows;

/// <summary>
/// "O dono mexeu no mouse ou no teclado aqui?" pela entrada crua que chega à janela. A entrada
/// que segue um aviso do injetor é do próprio agente. A janela e as sondas chamam de threads
/// diferentes, por isso tudo passa pela trava.
/// </summary>
public sealed class DetectorDeAtividadeLocalWindows : IDisposable
{
    private const uint RidevRemove = 0x0001;
    private const uint RidevInputsink = 0x0100;
    private readonly IntPtr _janela;
    private readonly object _trava = new();
    private bool _registrado;
    private string? _motivoDeNaoRegistrar;
    private int _injecoesAvisadas;
    private int _atividadesLocais;

    public DetectorDeAtividadeLocalWindows(IntPtr janela)
    {
        _janela = janela;
    }

    public bool Registrado
    {
        get { lock (_trava) { return _registrado; } }
    }

    public string? MotivoDeNaoRegistrar
    {
        get { lock (_trava) { return _motivoDeNaoRegistrar; } }
    }

    public int AtividadesLocais
    {
        get { lock (_trava) { return _atividadesLocais; } }
    }

    /// A janela chama fora do tratamento de erros da rodada: guarda o motivo em vez de lançar.
    public void Iniciar()
    {
        lock (_trava)
        {
            try
            {
                _registrado = Registrar(RidevInputsink, _janela);
                _motivoDeNaoRegistrar = _registrado ? null : $"RegisterRawInputDevices falhou (erro {Marshal.GetLastWin32Error()})";
            }
            catch (Exception excecao) when (excecao is EntryPointNotFoundException or DllNotFoundException)
            {
                _registrado = false;
                _motivoDeNaoRegistrar = $"{excecao.GetType().Name}: {excecao.Message}";
            }
        }
    }

    public void AvisarInjecaoPropria()
    {
        lock (_trava)
        {
            _injecoesAvisadas++;
        }
    }

    public void EntradaBrutaChegou()
    {
        lock (_trava)
        {
            if (_injecoesAvisadas > 0)
            {
                _injecoesAvisadas--;
            }
            else
            {
                _atividadesLocais++;
            }
        }
    }

    public void Dispose()
    {
        lock (_trava)
        {
            if (_registrado)
            {
                Registrar(RidevRemove, IntPtr.Zero);
                _registrado = false;
            }
        }
    }

    private static bool Registrar(uint sinais, IntPtr alvo)
    {
        // Página 0x01 (genérica): uso 0x02 é o mouse, 0x06 o teclado.
        DispositivoDeEntradaBruta[] dispositivos =
        [
            new() { PaginaDeUso = 0x01, Uso = 0x02, Sinais = sinais, Alvo = alvo },
            new() { PaginaDeUso = 0x01, Uso = 0x06, Sinais = sinais, Alvo = alvo },
        ];
        return RegisterRawInputDevices(dispositivos, (uint)dispositivos.Length, (uint)Marshal.SizeOf<DispositivoDeEntradaBruta>());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(DispositivoDeEntradaBruta[] dispositivos, uint quantos, uint tamanho);

    [StructLayout(LayoutKind.Sequential)]
    private struct DispositivoDeEntradaBruta
    {
        public ushort PaginaDeUso;
        public ushort Uso;
        public uint Sinais;
        public IntPtr Alvo;
    }
}
