using System;
using System.Collections.Generic;
using System.Linq;

using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;

using Welsaria.Peldenor.Core.Design;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Static extension methods that add and remove panel connections inside Db transactions; each
    /// public operation opens its own transaction and may run nested inside another one.
    /// </summary>
    public static class PanelDesigner
    {
        // retourne la connexion d'une fonction puissance sur le panneau
        public static PanelConnector GetConnector(this PowerDevice pow, IFunction func)
        {
           PanelConnector cnx = null;

           if (func.FunctionType == FunctionType.Bus)
           {
               // The ids are concatenated into the SQL text, so the query only joins a bus
               // function to its connector through that device's power connection; for any other
               // function type the method returns null without a query.
               string req = ("Select C.* from PANEL_CONNECTOR C, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC where " +
                             "FC.FN_ID = " + func.Id + " and PC.DEV_ID = " + pow.Id + " and FC.PC_ID = PC.PC_ID and PC.PC_ID = C.PC_ID");

               using (ForwardRecordset rs = Db.Forward(req, false))
                {
                    // Only the first row is loaded; if several connectors match, the rest are
                    // ignored.
                    if (!rs.EOF)
                    {
                        cnx = new PanelConnector();
                        cnx.Load(rs);
                    }
                }
           }
           return cnx;
        }

       public static PanelConnector CreatePanelConnector(this Domain domain)
       {
          var connector = new PanelConnector();

          domain.AddPanelConnector(connector);

          return connector;
       }


       public static void CreateConnection(this PanelConnector connector, IFunction func)
       {
          // Obligatoire pour tous les processus
          Db.BeginTrans();

          try
          {
             // Vérifier que la fonction, si appareil d'alimentation ou groupe d'alimentation,
             //    peut être sur ce connecteur (Throw une exception typée qui sera catchée par le processus qui appelle la commande, doit
             // intercepteer cette exception pour afficher un message dérivé contextuel à l'appel).

             if (func.FunctionType == FunctionType.Power)
             {
                // The whole group of the device is checked against every bus before anything is
                // added, so a single incompatible device throws before any change and leaves the
                // connector untouched.
                IReadOnlyCollection<PowerDevice>    group = ((PowerDevice) func).GetGroup();

                foreach (PowerDevice dev in group)
                {
                    foreach (var bus in connector.GetBusFunctions())
                   {
                      if (!CanAddConnection(bus, dev))
                         throw new InvalidConnectionException();
                   }
                }

                foreach (PowerDevice dev in group)
                {
                    // Devices already on the connector are skipped, so connecting the same device
                    // again changes no state and does not force an update.
                    if (!connector.HasPowerDevice(dev))
                    {
                        connector.AddFunction(dev);

                        // Pour faciliter le changement de panneau d'un appareil sans avoir besoin de tout
                        // déconfigurer, on met à jour le Panel ID
                        Domain nextDomain = connector.Domain;
                        // The panel id is only moved when the target domain is not itself a Panel.
                        if (nextDomain.DomainType != DomainType.Panel)
                            dev.PanelId = nextDomain.Id;


                        // Vérifier la cohérence d'état
                        bool changed = dev.SetState(FunctionState.Untested);
                        changed |= dev.SetCablingState(FunctionState.Untested);


                        dev.IsConnected = true;


                        // Si la fonction d'alimentation connectée à ce connecteur n'a modifié aucune de ses propriétés
                        // on force ici l'update (pour mettre à jour Updated/UpdatedBy)
                        if (!changed)
                            DeviceDesigner.ModifyDevice(dev);
                    }
                }

                 // Applique les propriétés du premier appareil d'alimentation du connecteur aux fonctions de bus
                 var power = func as PowerDevice;
                 // The properties come from the function passed in, not from whichever device was
                 // added first; the cast assumes a Power function is always a PowerDevice.
                 foreach (var bus in connector.GetBusFunctions())
                    power.ApplyToBusFunction(bus);
             }
             else if (func.FunctionType == FunctionType.Bus)
             {
                 BusFunction   bus = (BusFunction) func;


                 // Vérifier que l'ajout de cette fonction est possible sur le connecteur
                 IReadOnlyCollection<PowerDevice> devs = connector.GetPowerDevices(true);
                  foreach (var dev in devs)
                  {
                     if (!CanAddConnection(bus, dev))
                        throw new InvalidConnectionException();
                  }

                 connector.AddFunction(bus);

                 // Nouvelles fonctions de bus automatiquement synchronisées sur l'état de la fonction d'alimentation du connecteur
                 foreach(var f in bus.GetConnectedFunctions())
                 {
                    if (f.FunctionType == FunctionType.Power)
                    {
                        ((PowerDevice)f).SetState(bus.State);
                        ((PowerDevice)f).SetCablingState(FunctionState.Untested);
                    }
                 }


                 bus.IsConnected = true;


                 // Applique les propriétés du premier appareil d'alimentation du connecteur aux fonctions de bus
                 var power = connector.GetPowerDevices(true).FirstOrDefault();
                 // A connector without power devices leaves the new bus function with its own
                 // properties.
                 if (power != null)
                    power.ApplyToBusFunction(func as BusFunction);
             }


             // Pour tous les cas, on va vérifier/mettre à jour les connexions de chaque appareil d'alimentation connecté à cette fonction
             // La nouvelle connexion peut permettre de générer un lien entre deux (ou plus) appareils d'alimentation

             if (func.FunctionType == FunctionType.Power)
             {
                 // Links are processed only after the connection exists, since the new connection
                 // may be what joins two or more power devices into a link.
                 foreach (Link link in func.GetLinks())
                    LinkDesigner.PowerDeviceConnected(link, (PowerDevice) func);
             }
             else if (func.FunctionType == FunctionType.Bus)
             {
                 var devs = func.GetConnectedFunctions().Where(f => f.FunctionType == FunctionType.Power);

                 foreach (var dev in devs)
                    foreach (Link link in dev.GetLinks())
                       LinkDesigner.PowerDeviceConnected(link, (PowerDevice) dev);
             }


             Db.CommitTrans();
          }
          catch(Exception)
          {
             Db.RollbackTrans();
             throw;
          }
       }


       /// <summary>
       /// A Functional bus accepts a device of any direction; any other bus needs an exact
       /// direction match. Only the bus side is tested for Functional.
       /// </summary>
       internal static bool CanAddConnection(IFunction func, PowerDevice pow)
       {
          // Un bus peut recevoir que des appareils possédant la même direction d'analyse
          // Appareil fonctionnel peut cependant être connecté à tous types

          return (func.Direction == pow.Direction ||
                  func.Direction == FunctionDirection.Functional);
       }


       public static void DeleteConnection(this PanelConnector connector, IFunction func, bool deleteConnectorIfNoFunction = true)
       {
          // Obtenir la liste des fonctions sur lesquelles on devrait supprimer une connexion
          // Si on supprime une connexion bus, on doit supprimer tous les liens avec les appareils d'alimentation qui sont sur le connecteur
          IEnumerable<IFunction> functions = null;

          // The connected functions are read before the transaction and before removal, because
          // once the bus is removed they could no longer be reached through it.
          if (func.FunctionType == FunctionType.Bus)
              functions = func.GetConnectedFunctions();

          // Obligatoire pour tous les processus
          Db.BeginTrans();

          try
          {
             // Processus d'effacement d'une connexion:
             //
             // 1- Vérifier si nécessaire le supprimer les liens avant
             // 2- Identifier le groupe d'appareils d'alimentation qui est nécessairement effacé lors de l'effacement de la dernière connexion bus
             // 3- Supprimer les fonctions
             // 4- Si le groupe deviens vide, supprimer le lien avec la supervision
             // 5- Mettre à jour ou effacer les liens restants
             // 6- Vérifier l'existence de fonctions sur le connecteur courant (supprimer le connecteur s'il ne contient plus de fonctions)

             if (func.FunctionType == FunctionType.Power)
             {
                 foreach (Link link in func.GetLinks())
                    LinkDesigner.PowerDeviceDisconnected(link, (PowerDevice) func);
             }
             else if (func.FunctionType == FunctionType.Bus)
             {
                 // Each entry is cast to PowerDevice, so this assumes a bus is only ever connected
                 // to power devices.
                 foreach (var dev in functions)
                    foreach (Link link in dev.GetLinks())
                       LinkDesigner.PowerDeviceDisconnected(link, (PowerDevice) dev);
             }


             // Fonction d'alimentation seule supprimée si non liée à une fonction d'installation
             if (func.FunctionType == FunctionType.Power)
             {
                 var pow = func as PowerDevice;

                 // The widgets are read before the group is removed, because afterwards the
                 // selection may no longer show them as linked.
                 var widgets = pow.GetSelectedWidgetGroups(SupervisionType.Standard, true);

                 var group = pow.GetGroup();

                 // Supprimer tous les appareils de ce groupe
                 foreach (var dev in group)
                     connector.RemoveFunction(dev);

                 // Si des widgets sont actuellement liés à ce groupe, l'état de la supervision est affecté
                 if (widgets.Count > 0)
                    InstallationDesigner.SetSupervisionState(pow.Device.Domain.Installation, SupervisionType.Standard, BusDeviceBusState.Unconfigured, false);
             }
             else
                 connector.RemoveFunction(func);


             // Vérification des liens actuels pour les mettre à jour ou les effacer
             if (func.FunctionType == FunctionType.Power)
             {
                 // Links are updated after removal so that LinkUpdated sees the new topology and
                 // can update or delete each link.
                 foreach (Link link in func.GetLinks())
                    LinkDesigner.LinkUpdated(link);
             }
             else if (func.FunctionType == FunctionType.Bus)
             {
                 foreach (var dev in functions)
                    foreach (Link link in dev.GetLinks())
                       LinkDesigner.LinkUpdated(link);
             }



             // Dans certains cas, il est souhaitable de ne pas effacer le connecteur s'il avait au départ des fonctions connectées
             // (par exemple si on désire déplacer un panneau à un autre endroit)
             if (deleteConnectorIfNoFunction)
             {
                 // Après avoir effacé une fonction, s'il n'existe plus de fonctions connectées sur ce connecteur, on le supprime
                 if (connector.GetBusFunctions().Count == 0 ||
                     connector.GetPowerDevices(true).Count == 0)
                 {
                     // This opens a nested transaction and deletes the connections still present
                     // with false, so the removal does not recurse back here.
                     DeletePanelConnector(connector.Domain, connector);
                 }
             }


             Db.CommitTrans();
          }
          catch(Exception)
          {
             Db.RollbackTrans();
             throw;
          }
       }


       public static void DeletePanelConnector(this Domain domain, PanelConnector connector)
       {
          Db.BeginTrans();

          try
          {
             foreach (BusFunction func in connector.GetBusFunctions())
                connector.DeleteConnection(func, false);

             foreach (PowerDevice dev in connector.GetPowerDevices(false))
                connector.DeleteConnection(dev, false);

             connector.Domain.RemovePanelConnector(connector);

             Db.CommitTrans();
          }
          catch(Exception)
          {
             Db.RollbackTrans();
             throw;
          }
       }


       public static void ModifyDomain(this PanelConnector connector, Domain domain)
       {
          connector.Domain = domain;
          connector.Save();
       }


       public static void ModifyConnector(this PanelConnector connector, string name)
       {
          // Blank or whitespace names are stored as null rather than as an empty string.
          connector.Name = (String.IsNullOrWhiteSpace(name) ? null : name);
          connector.Save();
       }


       // Usage interne pour effacer toutes les connexions possibles sur un appareil, effectue seulement l'effacement
       // pour l'instant seuls les Bus et les appareils d'alimentation sont concernés par cette procédure
       internal static void DisconnectDevice(AbstractDevice dev)
       {
          Db.BeginTrans();

          try
          {
             if (dev.DeviceType == DeviceType.Bus)
             {
                foreach (IFunction func in dev.GetFunctions())
                {
                   foreach (PanelConnector connector in func.GetPanelConnectors())
                      connector.DeleteConnection(func, true);   // true = pas nécessairement pour l'effacement, mais pour la suite la validation doit se faire
                }
             }
             else if (dev.DeviceType == DeviceType.Power)
             {
                PowerDevice powDev = (PowerDevice) dev;

                foreach (PanelConnector connector in powDev.GetPanelConnectors())
                   connector.DeleteConnection(powDev, true);


                // Set after all connectors are processed; for bus devices IsConnected is not
                // changed here.
                powDev.IsConnected = false;
             }


             Db.CommitTrans();
          }
          catch(Exception)
          {
             Db.RollbackTrans();
             throw;
          }
       }

    } // fin classe statique
}
