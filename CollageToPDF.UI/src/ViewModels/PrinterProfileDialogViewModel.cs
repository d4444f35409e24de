/*
 * Backs the dialog that creates or edits a printer profile. The constructor copies an existing
 * profile's name, brand, type and cartridges into editable fields, matching cartridges by the
 * color strings Negro, Cian, Magenta and Yellow. Save checks the name, builds a new PrinterProfile
 * from the fields, and then either edits the old profile under its original name or adds a new
 * one. RequestClose passes true after a save and null on cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;

namespace CollageToPDF.UI.ViewModels;

public class PrinterProfileDialogViewModel : INotifyPropertyChanged
{
    private readonly PrinterDatabase _printerDb;
    /// <summary>
    /// Null for a new profile; its presence decides the window title and whether Save edits or
    /// adds.
    /// </summary>
    private readonly PrinterProfile? _existingProfile;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public string WindowTitle =>
        _existingProfile != null ? "Editar perfil de impresora" : "Nuevo perfil de impresora";

    private string _name = "";
    public string Name
    {
        get => _name;
        set { _name = value; OnPropertyChanged(); }
    }

    private string _brand = "";
    public string Brand
    {
        get => _brand;
        set { _brand = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// New profiles default to type "Ink", and each color defaults to yield 1000 and cost 200.
    /// </summary>
    private string _type = "Ink";
    public string Type
    {
        get => _type;
        set { _type = value; OnPropertyChanged(); }
    }

    private string _negroSku = "";
    public string NegroSku
    {
        get => _negroSku;
        set { _negroSku = value; OnPropertyChanged(); }
    }

    private int _negroYield = 1000;
    public int NegroYield
    {
        get => _negroYield;
        // Yields and costs clamp negative input to zero; a yield of zero means Save leaves that
        // color out.
        set { _negroYield = Math.Max(0, value); OnPropertyChanged(); }
    }

    private decimal _negroCost = 200m;
    public decimal NegroCost
    {
        get => _negroCost;
        set { _negroCost = Math.Max(0m, value); OnPropertyChanged(); }
    }

    private string _cianSku = "";
    public string CianSku
    {
        get => _cianSku;
        set { _cianSku = value; OnPropertyChanged(); }
    }

    private int _cianYield = 1000;
    public int CianYield
    {
        get => _cianYield;
        set { _cianYield = Math.Max(0, value); OnPropertyChanged(); }
    }

    private decimal _cianCost = 200m;
    public decimal CianCost
    {
        get => _cianCost;
        set { _cianCost = Math.Max(0m, value); OnPropertyChanged(); }
    }

    private string _magentaSku = "";
    public string MagentaSku
    {
        get => _magentaSku;
        set { _magentaSku = value; OnPropertyChanged(); }
    }

    private int _magentaYield = 1000;
    public int MagentaYield
    {
        get => _magentaYield;
        set { _magentaYield = Math.Max(0, value); OnPropertyChanged(); }
    }

    private decimal _magentaCost = 200m;
    public decimal MagentaCost
    {
        get => _magentaCost;
        set { _magentaCost = Math.Max(0m, value); OnPropertyChanged(); }
    }

    private string _yellowSku = "";
    public string YellowSku
    {
        get => _yellowSku;
        set { _yellowSku = value; OnPropertyChanged(); }
    }

    private int _yellowYield = 1000;
    public int YellowYield
    {
        get => _yellowYield;
        set { _yellowYield = Math.Max(0, value); OnPropertyChanged(); }
    }

    private decimal _yellowCost = 200m;
    public decimal YellowCost
    {
        get => _yellowCost;
        set { _yellowCost = Math.Max(0m, value); OnPropertyChanged(); }
    }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    public event Action<bool?>? RequestClose;

    public PrinterProfileDialogViewModel(PrinterDatabase printerDb, PrinterProfile? existing = null)
    {
        _printerDb = printerDb;
        _existingProfile = existing;

        if (existing != null)
        {
            _name = existing.Name;
            _brand = existing.Brand;
            _type = existing.Type;
            // A color the profile has no cartridge for starts at yield zero, so saving leaves it
            // out again instead of adding it with the defaults.
            _negroYield = _cianYield = _magentaYield = _yellowYield = 0;
            // Colors other than the four known strings are ignored, and if a color appears twice
            // the later cartridge wins.
            foreach (var c in existing.Cartridges)
            {
                switch (c.Color)
                {
                    case "Negro":
                        _negroSku = c.Sku;
                        _negroYield = c.Yield;
                        _negroCost = c.Cost;
                        break;
                    case "Cian":
                        _cianSku = c.Sku;
                        _cianYield = c.Yield;
                        _cianCost = c.Cost;
                        break;
                    case "Magenta":
                        _magentaSku = c.Sku;
                        _magentaYield = c.Yield;
                        _magentaCost = c.Cost;
                        break;
                    case "Yellow":
                        _yellowSku = c.Sku;
                        _yellowYield = c.Yield;
                        _yellowCost = c.Cost;
                        break;
                }
            }
        }

        // Save has no can-execute condition; all checks happen inside Save.
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke(null));
    }

    private void Save()
    {
        // A blank or whitespace-only name is rejected, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(Name))
        {
            MessageBox.Show(
                "El nombre de la impresora es obligatorio.",
                "Campo requerido",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var cartridges = new List<CartridgeProfile>();

        // Cartridges are added in the fixed order Negro, Cian, Magenta, Yellow, and only for
        // colors with a positive yield. A black-only printer with the other yields at 0 saves one
        // cartridge.
        if (NegroYield > 0)
            cartridges.Add(new CartridgeProfile { Color = "Negro", Sku = NegroSku, Yield = NegroYield, Cost = NegroCost });

        if (CianYield > 0)
            cartridges.Add(new CartridgeProfile { Color = "Cian", Sku = CianSku, Yield = CianYield, Cost = CianCost });

        if (MagentaYield > 0)
            cartridges.Add(new CartridgeProfile { Color = "Magenta", Sku = MagentaSku, Yield = MagentaYield, Cost = MagentaCost });

        if (YellowYield > 0)
            cartridges.Add(new CartridgeProfile { Color = "Yellow", Sku = YellowSku, Yield = YellowYield, Cost = YellowCost });

        // Name and brand are trimmed, and the saved profile always has IsBuiltIn set to false,
        // whether it is added or edited.
        var profile = new PrinterProfile
        {
            Name = Name.Trim(),
            Brand = Brand.Trim(),
            Type = Type,
            IsBuiltIn = false,
            Cartridges = cartridges
        };

        // An edit passes the profile's original name together with the new profile, because Name
        // may have been changed in the form.
        if (_existingProfile != null)
            _printerDb.EditProfile(_existingProfile.Name, profile);
        else
            _printerDb.AddProfile(profile);

        // True tells the caller that the profile was saved.
        RequestClose?.Invoke(true);
    }
}
