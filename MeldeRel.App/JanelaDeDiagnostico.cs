/*
 * Runs the diagnostic mode window, which opens no support session. A shared report gathers
 * everything: automatic probes run off the UI thread through the executor, then the user answers a
 * fixed list of guided steps with three buttons, and finally the whole report is written to a
 * file. After each change the full report is rebuilt into the text box. The local-activity
 * detector is created on the first automatic run from this window's handle, and raw-input messages
 * reaching WndProc feed it. Dispose cancels any running round and waits for it before releasing
 * the token source and detector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeldeRel.Core.Plataforma;
using MeldeRel.Core.Diagnostico;
using MeldeRel.Core.Entrada;
using MeldeRel.Windows;
using MeldeRel.Windows.Diagnostico;

namespace MeldeRel.App;

/// <summary>
/// Janela do modo de diagnóstico: testes automáticos, passos guiados e relatório
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public sealed class JanelaDeDiagnostico : Form
{
    private static readonly Color Fundo = Color.FromArgb(24, 24, 28);
    private static readonly Color Letra = Color.FromArgb(232, 232, 232);
    private static readonly Color Ativo = Color.FromArgb(21, 128, 61);
    private static readonly Color Perigo = Color.FromArgb(185, 28, 28);

    /// <summary>
    /// Single report shared by the automatic round, the guided answers, the text box and the saved
    /// file.
    /// </summary>
    private readonly RelatorioDeDiagnostico _relatorio;
    private readonly ExecutorDeDiagnostico _executor;
    private readonly MonitoresWindows _monitores = new();
    private readonly InjetorDeEntradaWindows _injetorCru = new();
    // Fonte da verdade de "o dono mexeu no mouse/teclado aqui?" para o diagnóstico
    private DetectorDeAtividadeLocalWindows? _atividadeLocal;

    private int _passoAtual;
    private bool _rodando;

    private readonly TextBox _texto = new();
    private readonly Label _passo = new();
    private readonly Label _oQueFazer = new();
    private readonly Label _oQueObservar = new();
    private readonly Button _rodar = new();
    private readonly Button _passou = new();
    private readonly Button _falhou = new();
    private readonly Button _pular = new();
    private readonly Button _gravar = new();
    private readonly CancellationTokenSource _cancelamento = new();
    /// <summary>
    /// Starts as an already completed task, so the wait in Dispose returns at once if no round was
    /// ever started.
    /// </summary>
    private Task _rodada = Task.CompletedTask;

    /// <summary>
    /// Prepara o diagnóstico
    /// </summary>
    public JanelaDeDiagnostico(string versaoDoAgente)
    {
        Text = "MeldeRel Remoto — DIAGNÓSTICO (nenhuma sessão é aberta)";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(940, 720);
        BackColor = Fundo;
        ForeColor = Letra;
        Font = new Font("Segoe UI", 9F);
        // Em diagnóstico a janela aparece na barra de tarefas de propósito (o técnico
        // abriu o .exe para um teste, ela não deve fugir do alt-tab)
        ShowInTaskbar = true;

        // The environment line joins the OS version string and the OS architecture with " / ".
        _relatorio = new RelatorioDeDiagnostico(
            RelogioDoSistema.Instancia,
            versaoDoAgente,
            Environment.MachineName,
            Environment.OSVersion.VersionString + " / " +
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
        _executor = new ExecutorDeDiagnostico(RelogioDoSistema.Instancia);

        // Controls are built before the first Redesenhar and MostrarPasso, because both write into
        // them.
        MontarInterface();
        _relatorio.Linha("Executável: " + SondaDeServicoEAutoInicio.CaminhoDoExecutavel());
        _relatorio.Linha("Modo diagnóstico: NENHUMA sessão de suporte é aberta por este modo.");
        Redesenhar();
        MostrarPasso();
    }

    /// <summary>
    /// Pasta onde os relatórios são gravados
    /// </summary>
    public static string PastaDosRelatorios
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jaltalio", "Suporte Remoto", "Diagnostico");

    private void MontarInterface()
    {
        var aviso = new Label
        {
            Text = "Modo de diagnóstico — este programa não abre sessão, não pede código e não fala com o servidor.",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(250, 204, 21)
        };
        aviso.SetBounds(16, 12, 900, 24);

        _texto.SetBounds(16, 44, 908, 380);
        _texto.Multiline = true;
        _texto.ReadOnly = true;
        _texto.ScrollBars = ScrollBars.Vertical;
        _texto.WordWrap = false;
        _texto.BackColor = Color.FromArgb(16, 16, 20);
        _texto.ForeColor = Letra;
        _texto.Font = new Font("Consolas", 9F);
        _texto.BorderStyle = BorderStyle.FixedSingle;

        _rodar.SetBounds(16, 436, 300, 44);
        _rodar.Text = "1. EXECUTAR OS TESTES AUTOMÁTICOS";
        _rodar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _rodar.FlatStyle = FlatStyle.Flat;
        _rodar.BackColor = Color.FromArgb(0, 71, 133);
        _rodar.ForeColor = Color.White;
        // ConfigureAwait(true) keeps the continuation on the UI thread, where the button and text
        // box may be touched.
        _rodar.Click += async (_, _) => await RodarAutomaticosAsync().ConfigureAwait(true);

        _gravar.SetBounds(624, 436, 300, 44);
        _gravar.Text = "3. GRAVAR O RELATÓRIO";
        _gravar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _gravar.FlatStyle = FlatStyle.Flat;
        _gravar.BackColor = Color.FromArgb(55, 65, 81);
        _gravar.ForeColor = Color.White;
        _gravar.Click += (_, _) => Gravar();

        _passo.SetBounds(16, 496, 908, 24);
        _passo.Font = new Font("Segoe UI", 11F, FontStyle.Bold);

        _oQueFazer.SetBounds(16, 522, 908, 56);
        _oQueFazer.Font = new Font("Segoe UI", 10F);

        _oQueObservar.SetBounds(16, 580, 908, 60);
        _oQueObservar.Font = new Font("Segoe UI", 10F);
        _oQueObservar.ForeColor = Color.FromArgb(147, 197, 253);

        _passou.SetBounds(16, 648, 200, 44);
        _passou.Text = "OK — vi acontecer";
        _passou.FlatStyle = FlatStyle.Flat;
        _passou.BackColor = Ativo;
        _passou.ForeColor = Color.White;
        _passou.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _passou.Click += (_, _) => Responder(ResultadoDoItem.Funciona);

        _falhou.SetBounds(228, 648, 200, 44);
        _falhou.Text = "FALHOU — não aconteceu";
        _falhou.FlatStyle = FlatStyle.Flat;
        _falhou.BackColor = Perigo;
        _falhou.ForeColor = Color.White;
        _falhou.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _falhou.Click += (_, _) => Responder(ResultadoDoItem.NaoFunciona);

        _pular.SetBounds(440, 648, 200, 44);
        _pular.Text = "Não testei este";
        _pular.FlatStyle = FlatStyle.Flat;
        _pular.BackColor = Color.FromArgb(55, 65, 81);
        _pular.ForeColor = Color.White;
        _pular.Click += (_, _) => Responder(ResultadoDoItem.NaoTestado);

        Controls.AddRange([aviso, _texto, _rodar, _gravar, _passo, _oQueFazer, _oQueObservar, _passou, _falhou, _pular]);
    }

    private async Task RodarAutomaticosAsync()
    {
        // Rejects a second round while one is still in flight, since both would write to the same
        // report.
        if (_rodando)
        {
            return;
        }
        _rodando = true;
        _rodar.Enabled = false;
        _rodar.Text = "RODANDO… (não mexa no mouse)";
        try
        {
            // O injetor envelopado avisa o detector a cada injeção do próprio agente,
            // assim a entrada injetada pelo teste não é tomada por "o dono mexeu aqui".
            _atividadeLocal ??= new DetectorDeAtividadeLocalWindows(Handle);
            _atividadeLocal.Iniciar();
            var injetorComAviso = new InjetorQueAvisaODetector(_injetorCru, _atividadeLocal);
            // Each probe that injects input gets the wrapped injector, so its own injections are
            // reported to the detector.
            var sondas = new List<ISondaDeDiagnostico>
            {
                new SondaDeCapturaWgc(_monitores),
                new SondaDeSendInput(_monitores, injetorComAviso),
                new SondaDeTecladoAbnt2(),
                new SondaDeGeometria(_monitores, injetorComAviso),
                new SondaDeRawInput(_monitores, _atividadeLocal, injetorComAviso, _injetorCru),
                new SondaDeServicoEAutoInicio()
            };
            // Core probes are appended after the Windows-specific ones in the same list.
            sondas.AddRange(SondasDoNucleo.Todas);

            // Task.Run moves the round to the thread pool so the window keeps pumping messages,
            // including the WM_INPUT that the detector needs. The same token is passed so a round
            // cancelled before it starts ends as cancelled.
            _rodada = Task.Run(() => _executor.ExecutarAsync(sondas, _relatorio, _cancelamento.Token),
                _cancelamento.Token);
            // Stored in _rodada so Dispose can wait for this same task.
            await _rodada.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here; the token is cancelled only in Dispose, so this
            // path is hit when the window closes mid-round.
            _relatorio.Linha("Rodada cancelada (janela fechando).");
        }
        finally
        {
            // Runs on success, cancellation or failure, so the button is always usable again and
            // the report shown is refreshed.
            _rodando = false;
            _rodar.Enabled = true;
            _rodar.Text = "1. EXECUTAR OS TESTES AUTOMÁTICOS (de novo)";
            Redesenhar();
        }
    }

    private void MostrarPasso()
    {
        // Past the last step, all three answer buttons are disabled and the user is pointed to
        // saving the report.
        if (_passoAtual >= PassosGuiados.Todos.Count)
        {
            _passo.Text = "2. Passos guiados: terminados.";
            _oQueFazer.Text = "Grave o relatório no botão 3.";
            _oQueObservar.Text = string.Empty;
            _passou.Enabled = _falhou.Enabled = _pular.Enabled = false;
            return;
        }

        var passo = PassosGuiados.Todos[_passoAtual];
        // Shown number is one-based: with _passoAtual at 0 and a list of 5 steps the header reads
        // "1/5".
        _passo.Text = $"2. Passo guiado {_passoAtual + 1}/{PassosGuiados.Todos.Count} — {passo.Titulo}  [{passo.Item}]";
        _oQueFazer.Text = "Faça: " + passo.OQueFazer;
        _oQueObservar.Text = "Observe: " + passo.OQueObservar;
        _passou.Enabled = _falhou.Enabled = _pular.Enabled = true;
    }

    private void Responder(ResultadoDoItem resposta)
    {
        // Guards against an answer arriving after the last step, when there is no step to index.
        if (_passoAtual >= PassosGuiados.Todos.Count)
        {
            return;
        }
        var passo = PassosGuiados.Todos[_passoAtual];
        _relatorio.Secao("Guiado: " + passo.Titulo);
        _relatorio.Linha(passo.LinhaDeResposta(resposta));
        // A skipped step still gets its section and answer line in the text, but no result is
        // recorded for its item.
        if (resposta != ResultadoDoItem.NaoTestado)
        {
            _relatorio.Registrar(passo.Item, resposta, passo.Titulo);
        }
        // Advance first, then redraw and show the next step, so the text already holds this answer
        // when the next step appears.
        _passoAtual++;
        Redesenhar();
        MostrarPasso();
    }

    private void Gravar()
    {
        try
        {
            // Creating a folder that already exists is not an error, so this runs on every save.
            Directory.CreateDirectory(PastaDosRelatorios);
            // The file name comes from the current local time through NomeDeArquivo, so each save
            // can get its own file.
            var caminho = Path.Combine(PastaDosRelatorios, RelatorioDeDiagnostico.NomeDeArquivo(DateTimeOffset.Now));
            // Written as UTF-8 so accented Portuguese text survives.
            File.WriteAllText(caminho, _relatorio.Montar(), System.Text.Encoding.UTF8);
            MessageBox.Show(this,
                "Relatório gravado em:\n\n" + caminho + "\n\n" + _relatorio.Resumo(),
                "Diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception excecao) when (excecao is IOException or UnauthorizedAccessException)
        {
            // Only file-system and permission errors are caught; the fallback relies on the text
            // box already holding the full report from Redesenhar.
            MessageBox.Show(this,
                "Não consegui gravar o arquivo (" + excecao.Message + ").\n\n" +
                "O relatório inteiro está na caixa de texto acima: selecione tudo (Ctrl+A), copie (Ctrl+C) e cole num e-mail.",
                "Diagnóstico", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Redesenhar()
    {
        // The report uses "\n", which a multiline TextBox does not break on, so each one is turned
        // into the platform newline.
        _texto.Text = _relatorio.Montar().Replace("\n", Environment.NewLine, StringComparison.Ordinal);
        // Moving the caret to the end and scrolling keeps the newest lines in view after each
        // rebuild.
        _texto.SelectionStart = _texto.TextLength;
        _texto.ScrollToCaret();
    }

    protected override void WndProc(ref Message m)
    {
        // WM_INPUT: a entrada crua chega por esta janela e alimenta o detector de atividade local
        if (m.Msg == 0x00FF)
        {
            // Null-conditional because the detector only exists after the first automatic run; raw
            // input that arrives earlier is ignored.
            _atividadeLocal?.EntradaBrutaChegou();
        }

        // Every message, WM_INPUT included, still goes to the base handler so normal window
        // behaviour is kept.
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancel, then wait for a round still running on the pool to end, so its probes are
            // done with the token and the detector before they are released.
            _cancelamento.Cancel();
            Task.WaitAny(_rodada);
            // Disposed only after the wait, so a probe still running cannot touch a released
            // token.
            _cancelamento.Dispose();
            _atividadeLocal?.Dispose();
        }
        // Base disposal runs on both paths so the form's own resources are released.
        base.Dispose(disposing);
    }
}
