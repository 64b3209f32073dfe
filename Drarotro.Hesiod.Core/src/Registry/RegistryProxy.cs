using System;
using Microsoft.Win32;
using System.Text;

namespace Drarotro.Hesiod.Core.Registry {

  /// <summary>
  /// Instancia das chaves generalistas do registry utilizadas pela Hesiod.
  /// </summary>
  public sealed class RegistryProxy {

    #region Private Constants

    private const string cPwsRegKeyPath = @"Ixriren\WindowsService300";
    private const string cServicesRegKeyPath = @"\Services";
    #endregion

    #region Public Properties

    public Microsoft.Win32.RegistryKey LocalMachine {
      get {
        return Microsoft.Win32.Registry.LocalMachine;
      }
    }

    /// <summary>
    /// Path para as chaves do systema Hesiod no registry.
    /// </summary>
    public static string PwsRegistryKeyPath
    {
        get { return RegistryProxy.SoftwareRegistryKey(RegistryProxy.cPwsRegKeyPath); }
    }

    /// <summary>
    /// Path para as chaves do systema Hesiod apenas referentes aos serviços.
    /// </summary>
    public static string ServicesRegKeyPath
    {
        // The constant's leading backslash supplies the separator, so the result is the product
        // path followed by \Services.
        get { return PwsRegistryKeyPath + cServicesRegKeyPath; }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Verifica se uma chave existe
    /// </summary>
    /// <param name="Path">Caminho da chave que se pretende verificar</param>
    /// <param name="KeyName">Nome da chave</param>
    /// <returns>True se existe, False se não</returns>
    public static bool KeyExists(string Path, string KeyName)
    {
      try {
        // OpenSubKey gives null for a missing path, and the resulting exception is caught. A
        // missing path, a missing value and any access error all return false.
        if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Path).GetValue(KeyName) != null) return true;
        return false;
      }
      catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// Builds a path relative to HKLM. For example, "Foo" becomes SOFTWARE\Wow6432Node\Foo on a
    /// non-x86 machine and SOFTWARE\Foo on x86.
    /// </summary>
    public static string SoftwareRegistryKey(string registrySubkey) {

      StringBuilder subKey = new StringBuilder(@"SOFTWARE\");

      if (Is64BitMode())
        subKey.Append(@"Wow6432Node\");

      subKey.Append(registrySubkey);

      return subKey.ToString();
    }

    /// <summary>
    /// Le o valor de uma determinada [key] dentro da [registrySubkey] na LocalMachine.
    /// A key parte deste caminho: hklm\SOFTWARE\
    /// </summary>
    public static string ReadSoftwareRegistryValue(string registrySubkey, string key) {

      StringBuilder subKey = new StringBuilder(@"SOFTWARE\");

      if (Is64BitMode())
        subKey.Append(@"Wow6432Node\");

      subKey.Append(registrySubkey);

      return ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine, subKey.ToString(), key);
    }

    private static bool Is64BitMode() {

      // Any value other than "x86" counts as 64-bit, including the empty string returned when the
      // value cannot be read.
      return !ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine,
                                 @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment",
                                 "PROCESSOR_ARCHITECTURE").Equals("x86");
    }

    /// <summary>
    /// Le o valor de uma determinada chave no registry dado o caminho comecando na raiz da chave
    /// </summary>
    /// <param name="registryKey">Chave de registo a aceder</param>
    /// <param name="registrySubkey">Caminho a partir da raiz escolhida</param>
    /// <param name="keyValue">Chave</param>
    /// <returns>O valor da chave</returns>
    public static string ReadRegistryValue(RegistryKey registryKey, string registrySubkey, string keyValue) {
      // Never returns null: a missing subkey, a missing value or any error gives an empty string.
      try {
         object o = registryKey.OpenSubKey(registrySubkey).GetValue(keyValue);
        if (o != null)
          return o.ToString();
        
        return string.Empty;
       
        }
      catch (Exception) {
        return string.Empty;
      }
    }
    #endregion
  }
}
