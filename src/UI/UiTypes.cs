namespace Cylelix.UI
{
    /// <summary>Controle cuja altura depende da largura que o contêiner lhe dá.</summary>
    public interface IAutoHeight { int HeightFor(int width); }

    /// <summary>Superfície que pinta o fundo da janela (Backdrop): filhos opacos mostram o mesmo fundo.</summary>
    public interface IBackdropSurface { }

    /// <summary>Ocupa a largura inteira da pilha, sem as margens laterais.</summary>
    public interface IFullWidth { }

    /// <summary>Estilo de um botão.</summary>
    public enum ButtonKind { Primary, Secondary, Ghost, Danger }

    /// <summary>Nível das animações: desligadas, leves ou completas.</summary>
    public enum AnimMode { Off, Light, Full }
}
