/*
 * Three-valued enum BogenRolle: Automatisch, VomNutzerVerbunden and VomNutzerGetrennt.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Utils;
using System.Text.Json;
using System.Windows;

namespace PaceMateApp.ViewModels
{
    public enum BogenRolle { Automatisch, VomNutzerVerbunden, VomNutzerGetrennt }
}
