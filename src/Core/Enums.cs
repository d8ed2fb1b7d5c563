namespace Cylelix.Core
{
    /// <summary>Raiz do registro. Os nomes vão para o backup.dat e voltam por Enum.TryParse.</summary>
    public enum Hive { HKLM, HKCU }

    /// <summary>Risco de um ajuste; o número vai para a interface web.</summary>
    public enum Risk { Seguro, Moderado, Avancado }

    /// <summary>Estado de uma verificação de segurança.</summary>
    public enum SecState { Ok, Warn, Bad, Unknown }
}
