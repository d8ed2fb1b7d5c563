/*
 * Holds one check's identity, texts, open-settings link and state.
 */
namespace Cylelix.Core {
    public sealed class SecCheck {
        public string Id, Title, Detail, Fix, OpenLabel = "Abrir configuração", OpenTarget;
        public SecState State;
    }
}
