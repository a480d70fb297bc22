using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Text.RegularExpressions;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
  /// <summary>
  /// Physical persister for Peldenor catalog
  /// </summary>
  public class DirectoryPersister : IPersister
  {
    #region IPersister Membres
    
    /// <summary>
    /// Identifier (Path)
    /// </summary>
    public string Id
    {
      get { return Root; }
    }

    /// <summary>
    /// Current Root
    /// </summary>
    private string Root { get; }

    /// <summary>
    /// Icons root directory
    /// </summary>
    private string IconsRoot { get; }

    /// <summary>
    /// Product images root directory
    /// </summary>
    private string ProductImagesRoot { get; }

    /// <summary>
    /// ctor
    /// </summary>
    public DirectoryPersister(string root)
    {
      Root = root;
      IconsRoot = Path.Combine(Root, "icons");
      ProductImagesRoot = Path.Combine(Root, "images");

      // This reads the Root, ProductImagesRoot and IconsRoot properties rather than its argument,
      // so those must be assigned before this call.
      CreateDirectories(Root);
    }

    /// <summary>
    /// Créer l'arborescence
    /// </summary>
    private void CreateDirectories(string dirRoot)
    {
      if (!Directory.Exists(Root))
      {
        Directory.CreateDirectory(Root);
      }

      if (!Directory.Exists(ProductImagesRoot))
      {
        Directory.CreateDirectory(ProductImagesRoot);
      }

      if (!Directory.Exists(IconsRoot))
      {
        Directory.CreateDirectory(IconsRoot);
      }
    }

    /// <summary>
    /// Permet d'écrire des données
    /// </summary>
    public System.IO.Stream GetDataStorage(string name)
    {
      var dataFile = GetFilePath(name);
      // File.Create truncates an existing file, so take a backup before calling this. The caller
      // owns and must dispose the returned stream.
      return System.IO.File.Create(dataFile);
    }

    /// <summary>
    /// Backup le fichier de données
    /// </summary>
    public void BackupDataStorage(string name)
    {
      var dataFile = GetFilePath(name);

      if (File.Exists(dataFile))
      {
        var backupFile = dataFile + ".bak";
        try
        {
          // File.Copy without overwrite throws if the target exists, so the old backup is removed
          // first. Both failures are swallowed, so the backup may be stale or missing.
          File.Delete(backupFile);
        }
        catch (Exception) { }

        try
        {
          File.Copy(dataFile, backupFile);
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Nettoyer le backup du fichier de données
    /// </summary>
    public void CleanDataStorageBackup(string name)
    {
      string backupFilePath = GetFilePath(name) + ".bak";
      try
      {
        File.Delete(backupFilePath);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Rechercher des flux en lecture
    /// </summary>
    public IEnumerable<System.IO.Stream> FindData(string pattern)
    {
      foreach (var name in FindDataNames(pattern))
      {
        // Streams are opened lazily, one per name. GetData yields null if a file disappears before
        // it is read.
        yield return GetData(name);
      }
    }

    /// <summary>
    /// Rechercher des noms de flux
    /// </summary>
    public IEnumerable<string> FindDataNames(string pattern)
    {
      // The pattern is a case-insensitive regex tested against the file name including its
      // extension, so ".bak" backups can match too. Names are returned without their extension so
      // they can be passed back to GetData.
      foreach (var file in Directory.EnumerateFiles(Root).Where(f => Regex.IsMatch(Path.GetFileName(f), pattern, RegexOptions.IgnoreCase)))
      {
        yield return Path.GetFileNameWithoutExtension(file);
      }
    }

    /// <summary>
    /// Permet de récupérer un flux en lecture
    /// </summary>
    /// <param name="name">nom du flux</param>
    /// <returns>null s'il n'existe pas</returns>
    public System.IO.Stream GetData(string name)
    {
      var dataFile = GetFilePath(name);
      if (File.Exists(dataFile))
      {
        return File.OpenRead(dataFile);
      }
      return null;
    }

    /// <summary>
    /// Calcule le path du fichier de données
    /// </summary>
    private string GetFilePath(string name)
    {
      var dataFile = Path.Combine(Root, name);
      // A name without a dot gets ".xml", so "catalog" maps to Root\catalog.xml, while
      // "catalog.v2" is used as given.
      if (!name.Contains('.'))
      {
        dataFile += ".xml";
      }
      return dataFile;
    }

    /// <summary>
    /// Supprimer un stream de données
    /// </summary>
    public void DeleteData(string stream)
    {
      // File.Delete does nothing if the file does not exist.
      File.Delete(GetFilePath(stream));
    }

    /// <summary>
    /// Supprimer des streams matchant un pattern
    /// </summary>
    public void DeleteMatchingData(string pattern)
    {
      // Same matching as FindDataNames. A file that cannot be deleted is skipped silently.
      foreach (var file in Directory.EnumerateFiles(Root).Where(f => Regex.IsMatch(Path.GetFileName(f), pattern, RegexOptions.IgnoreCase)))
      {
        try
        {
          File.Delete(file);
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Vider les données
    /// </summary>
    public void Clear()
    {
      if (Directory.Exists(Root))
      {
        // Only files directly in Root and in its immediate subfolders are deleted. The folders
        // themselves stay, so images and icons remain usable. Errors propagate here.
        foreach (var subDir in Directory.GetDirectories(Root))
        {
          foreach (var file in Directory.GetFiles(subDir))
          {
            File.Delete(file);
          }
        }

        foreach (var file in Directory.GetFiles(Root))
        {
          File.Delete(file);
        }
      }
    }

    #endregion

    #region IPersiser Images

    /// <summary>
    /// Récupérer une image de product/channel type
    /// </summary>
    public byte[] GetImage(ProductReference reference)
    {
      return LoadFile(Path.Combine(ProductImagesRoot, reference.Id));
    }

    /// <summary>
    /// Récupérer une image d'instruction
    /// </summary>
    public byte[] GetImage(Instruction instruction)
    {
      // For example, type "P1" and instruction "7" give images\P1_instr_7. A parameter "7" gives
      // images\P1_7.
      return LoadFile(Path.Combine(ProductImagesRoot, instruction.ProductOrChannelType.Id + "_instr_" + instruction.Id));
    }

    /// <summary>
    /// Récupérer une image de paramètre
    /// </summary>
    public byte[] GetImage(Parameter parameter)
    {
      return LoadFile(Path.Combine(ProductImagesRoot, parameter.ProductOrChannelType.Id + "_" + parameter.Id));
    }

    /// <summary>
    /// Sauver une image de product/channel type
    /// </summary>
    public void SaveImage(ProductReference reference)
    {
      SaveFile(Path.Combine(ProductImagesRoot, reference.Id), reference.Image);
    }
    /// <summary>
    /// Sauver une image d'instruction
    /// </summary>
    public void SaveImage(Instruction instruction)
    {
      SaveFile(Path.Combine(ProductImagesRoot, instruction.ProductOrChannelType.Id + "_instr_" + instruction.Id), instruction.Image);
    }
    /// <summary>
    /// Sauver une image de paramètre
    /// </summary>
    public void SaveImage(Parameter parameter)
    {
      SaveFile(Path.Combine(ProductImagesRoot, parameter.ProductOrChannelType.Id + "_" + parameter.Id), parameter.Image);
    }

    /// <summary>
    /// Supprimer l'image de product/channel type
    /// </summary>
    public void DeleteImage(ProductReference reference)
    {
      try
      {
        File.Delete(Path.Combine(ProductImagesRoot, reference.Id));
      }
      catch (Exception) { }
    }
    /// <summary>
    /// Supprimer l'image d'instruction
    /// </summary>
    public void DeleteImage(Instruction instruction)
    {
      try
      {
        File.Delete(Path.Combine(ProductImagesRoot, instruction.ProductOrChannelType.Id + "_instr_" + instruction.Id));
      }
      catch (Exception) { }
    }
    /// <summary>
    /// Supprimer l'image de paramètre
    /// </summary>
    public void DeleteImage(Parameter parameter)
    {
      try
      {
        File.Delete(Path.Combine(ProductImagesRoot, parameter.ProductOrChannelType.Id + "_" + parameter.Id));
      }
      catch (Exception) { }
    }

    #endregion

    #region IPersister Icons

    public void LoadIcon(Icon icon)
    {
      icon.ImageTiny = LoadFile(Path.Combine(IconsRoot, icon.Id + "-tiny"));
      icon.ImageSmall = LoadFile(Path.Combine(IconsRoot, icon.Id + "-small")); ;
      icon.ImageMedium = LoadFile(Path.Combine(IconsRoot, icon.Id + "-medium")); ;
      icon.ImageLarge = LoadFile(Path.Combine(IconsRoot, icon.Id + "-large"));
    }

    public void SaveIcon(Icon icon)
    {
      SaveFile(Path.Combine(IconsRoot, icon.Id + "-tiny"), icon.ImageTiny);
      SaveFile(Path.Combine(IconsRoot, icon.Id + "-small"), icon.ImageSmall);
      SaveFile(Path.Combine(IconsRoot, icon.Id + "-medium"), icon.ImageMedium);
      SaveFile(Path.Combine(IconsRoot, icon.Id + "-large"), icon.ImageLarge);
    }

    public void CleanIcons(IEnumerable<Icon> validIcons)
    {
      foreach (var iconFile in Directory.EnumerateFiles(IconsRoot))
      {
        var filename = Path.GetFileNameWithoutExtension(iconFile);
        int lastDash = filename.LastIndexOf('-');
        // The size suffix is cut at the last dash, so "a-b-small" gives the id "a-b" and ids may
        // contain dashes. A file name with no dash is compared whole.
        var iconId = filename.Substring(0, lastDash != -1 ? lastDash : filename.Length);

        // pas trouvé ? supprimé!
        if (!validIcons.Any(i => i.Id == iconId)) File.Delete(iconFile);
      }
    }


    #endregion

    #region Files Utils

    /// <summary>
    /// Loads a file from file system
    /// </summary>
    private byte[] LoadFile(string path)
    {
      byte[] data = null;

      // A missing file yields null, which is what GetImage and LoadIcon return for an absent image
      // or size.
      if (File.Exists(path))
      {
        using (FileStream stream = new FileStream(path, FileMode.Open))
        {
          data = new byte[stream.Length];
          stream.Read(data, 0, (int)stream.Length);
        }
      }

      return data;
    }

    /// <summary>
    /// Saves a file on file system
    /// </summary>
    private void SaveFile(string path, byte[] data)
    {
      // A null image deletes the stored file, so clearing Image and saving removes it.
      if (data != null)
      {
        using (FileStream stream = new FileStream(path, FileMode.Create))
        {
          stream.Write(data, 0, data.Length);
        }
      }
      else
      {
        File.Delete(path);
      }
    }

    #endregion

    #region Properties Changed

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    #endregion
  }
}
