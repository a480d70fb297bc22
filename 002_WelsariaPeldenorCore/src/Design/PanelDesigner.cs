/*
 * Edits the links between power devices and bus functions held by panel connectors and persists
 * each change inside a DB.Db transaction. CreateConnection and DeleteConnection each begin a
 * transaction, then commit it, or roll it back and rethrow on any exception. DeletePanelConnector
 * and DisconnectDevice call DeleteConnection from inside their own transactions, so those
 * transactions nest. Creating a connection checks direction compatibility with CanAddConnection
 * before anything is added, then updates states, applies the power device to the bus functions and
 * notifies links. Deleting notifies links, removes the functions, refreshes the links, and may
 * drop a connector that is left without a bus function or a power device.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Design {
    /// <summary>
    /// Operations to design a panel
    /// </summary>
    public static class PanelDesigner {
        /// <summary>
        /// Gets the connector that connects the power device and the bus function
        /// </summary>
        public static PanelConnector GetConnector(this PowerDevice pow, IFunction func) {
            PanelConnector connector = null;
            // Only bus functions are looked up. For any other function type the method returns
            // null without querying.
            if (func.FunctionType == FunctionType.Bus) {
                string sql = "Select C.* from PANEL_CONNECTOR C, POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC " +
                "where FC.FN_ID = " + func.Id + " and PC.DEV_ID = " + pow.Id + " and FC.PC_ID = PC.PC_ID " +
                "and PC.PC_ID = C.PC_ID";
                // Only the first joined row, if there is one, is loaded. When no connector joins
                // this power device and function, the result stays null.
                using (var recordset = DB.Db.Forward(sql, false)) {
                    if (!recordset.EOF) {
                        connector = new PanelConnector();
                        connector.Load(recordset);
                    }
                }
            }
            return connector;
        }

        /// <summary>
        /// Creates a new panel connector
        /// </summary>
        public static PanelConnector CreatePanelConnector(this Domain domain) {
            var connector = new PanelConnector();
            domain.AddPanelConnector(connector);
            return connector;
        }

        /// <summary>
        /// Creates a connection
        /// </summary>
        /// <exception cref="InvalidConnectionException">When trying to connect not connectable functions</exception>
        public static void CreateConnection(this PanelConnector connector, IFunction func, ActivationProcessor proc = null) {
            DB.Db.BeginTrans();
            try {
                // For a power device, every member of its group is checked against every bus
                // function already on the connector before any change is made. A single
                // incompatible pair throws InvalidConnectionException, and the rollback undoes the
                // work.
                if (func.FunctionType == FunctionType.Power) {
                    // try to connect the whole group if there is one
                    var group = PowerDesigner.GetGroup((PowerDevice)func);
                    var busFunctions = connector.GetBusFunctions();
                    foreach (var power in group) {
                        foreach (var bus in busFunctions) {
                            if (!CanAddConnection(bus, power)) {
                                throw new InvalidConnectionException();
                            }
                        }
                    }
                    // Group members already on the connector are skipped, so connecting the same
                    // group again adds nothing twice.
                    foreach (var power in group) {
                        if (!connector.HasPowerDevice(power)) {
                            connector.AddFunction(power);
                            var dom = connector.Domain;
                            if (dom.DomainType != DomainType.Panel) {
                                // set the panel id to the power whose direct parent is not a panel
                                power.PanelId = dom.Id;
                            }
                            bool save = PowerDesigner.SetState(power, FunctionState.Untested);
                            // save is true if either call returned true, and ModifyDevice runs
                            // only when both returned false. For example, if SetState returns true
                            // and SetCablingState returns false, save is true and the device is
                            // not modified again.
                            save |= PowerDesigner.SetCablingState(power, FunctionState.Untested);
                            power.IsConnected = true;
                            if (!save) {
                                // if I call these 2 methods, the device is saved automatically
                                // otherwise, save the device
                                DeviceDesigner.ModifyDevice(power);
                            }
                        }
                    }

                    // Only the power device that was passed in is applied to each bus function,
                    // not the rest of its group. The optional ActivationProcessor is passed
                    // through.
                    var pw = func as PowerDevice;
                    foreach (var bus in busFunctions) {
                        PowerDesigner.ApplyToBusFunction(pw, bus, proc);
                    }
                } else if (func.FunctionType == FunctionType.Bus) {
                    var bus = (BusFunction)func;
                    // The power devices are read before the bus function is added. A mismatch with
                    // any of them throws before AddFunction runs.
                    var powers = connector.GetPowerDevices(true);
                    foreach (var power in powers) {
                        if (!CanAddConnection(bus, power)) {
                            throw new InvalidConnectionException();
                        }
                    }
                    connector.AddFunction(bus);
                    // in search for a state consistent to the other functions connected to the power dev...
                    foreach (var func2 in bus.GetConnectedFunctions()) {
                        if (func2.FunctionType == FunctionType.Power) {
                            PowerDesigner.SetState((PowerDevice)func2, bus.State);
                            PowerDesigner.SetCablingState((PowerDevice)func2, FunctionState.Untested);
                        }
                    }
                    bus.IsConnected = true;
                    // The new bus function takes its application from the first power device on
                    // the connector. If the connector has no power devices, the bus function is
                    // still added but nothing is applied.
                    var power2 = powers.FirstOrDefault();
                    if (power2 != null) {
                        PowerDesigner.ApplyToBusFunction(power2, (BusFunction)func, proc);
                    }
                }

                // Links are notified only after the connector has changed. For a power device
                // these are its own links; for a bus function they are the links of every power
                // function now connected to it.
                if (func.FunctionType == FunctionType.Power) {
                    foreach (var l in func.GetLinks()) {
                        LinkDesigner.PowerDeviceConnected(l, (PowerDevice)func);
                    }
                } else if (func.FunctionType == FunctionType.Bus) {
                    var powFuncs = func.GetConnectedFunctions().Where((f) => f.FunctionType == FunctionType.Power);
                    foreach (var pFunc in powFuncs) {
                        foreach (var l in pFunc.GetLinks()) {
                            LinkDesigner.PowerDeviceConnected(l, (PowerDevice)pFunc);
                        }
                    }
                }

                DB.Db.CommitTrans();
            } catch (Exception) {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        internal static bool CanAddConnection(IFunction func, PowerDevice pow) {
            // FunctionalDevice means that function/power may accept any connection.
            return func.Direction == pow.Direction || func.Direction == FunctionDirection.Functional;
        }

        /// <summary>
        /// Deletes a connection
        /// </summary>
        public static void DeleteConnection(this PanelConnector connector, IFunction func, bool deleteConnectorIfNoFunction = true) {
            // The connected functions are captured before the transaction and before
            // RemoveFunction. The same set is then used both for the disconnect notices and for
            // the later link updates.
            IEnumerable<IFunction> connectedFuncs = null;
            if (func.FunctionType == FunctionType.Bus) {
                connectedFuncs = func.GetConnectedFunctions();
            }

            DB.Db.BeginTrans();
            try {
                // Links are told about the disconnection before the functions are removed, and
                // they are refreshed again after the removal.
                if (func.FunctionType == FunctionType.Power) {
                    foreach (var link in func.GetLinks()) {
                        LinkDesigner.PowerDeviceDisconnected(link, (PowerDevice)func);
                    }
                } else if (func.FunctionType == FunctionType.Bus) {
                    foreach (var f in connectedFuncs) {
                        foreach (var link in f.GetLinks()) {
                            LinkDesigner.PowerDeviceDisconnected(link, (PowerDevice)f);
                        }
                    }
                }

                if (func.FunctionType == FunctionType.Power) {
                    var pow = (PowerDevice)func;
                    // get supervision widgets before removing to be able to know if the configurations need to be cancelled
                    var oldWidgets = pow.GetSelectedWidgetGroups(SupervisionType.None, true);
                    // Removing a power device removes its whole group, matching CreateConnection,
                    // which adds the whole group.
                    var group = PowerDesigner.GetGroup(pow);
                    // delete all groupped functions
                    foreach (var found in group) {
                        connector.RemoveFunction(found);
                    }
                    // delete widget configurations
                    if (oldWidgets.Count > 0) {
                        // If the device had any selected widget groups before removal, the
                        // installation's standard supervision state is set to Unconfigured.
                        InstallationDesigner.SetSupervisionState(pow.Device.Domain.Installation, SupervisionType.Standard, BusDeviceBusState.Unconfigured, false);
                    }
                } else {
                    connector.RemoveFunction(func);
                }

                // update the links of the disconnected functions
                if (func.FunctionType == FunctionType.Power) {
                    foreach (var link in func.GetLinks()) {
                        LinkDesigner.LinkUpdated(link);
                    }
                } else if (func.FunctionType == FunctionType.Bus) {
                    foreach (var f in connectedFuncs) {
                        foreach (var link in f.GetLinks()) {
                            LinkDesigner.LinkUpdated(link);
                        }
                    }
                }

                if (deleteConnectorIfNoFunction) {
                    // The connector is deleted as soon as either side is empty. For example,
                    // removing its last bus function leaves zero bus functions, so the connector
                    // goes even if power devices remain.
                    if (connector.GetBusFunctions().Count == 0 || connector.GetPowerDevices(true).Count == 0) {
                        DeletePanelConnector(connector.Domain, connector);
                    }
                }

                DB.Db.CommitTrans();
            } catch (Exception) {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Deletes a panel connector
        /// </summary>
        public static void DeletePanelConnector(this Domain domain, PanelConnector connector) {
            // Bus functions and then power devices are disconnected with
            // deleteConnectorIfNoFunction set to false. This stops DeleteConnection from calling
            // back into this method, so the connector is removed once, here, at the end.
            DB.Db.BeginTrans();
            try {
                foreach (var bus in connector.GetBusFunctions()) {
                    DeleteConnection(connector, bus, false);
                }

                foreach (var power in connector.GetPowerDevices(false)) {
                    DeleteConnection(connector, power, false);
                }

                connector.Domain.RemovePanelConnector(connector);
                DB.Db.CommitTrans();
            } catch (Exception) {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Relocates a panel connector
        /// </summary>
        public static void ModifyDomain(this PanelConnector connector, Domain domain) {
            // The new domain is saved immediately, without a transaction and without checking the
            // functions already on the connector.
            connector.Domain = domain;
            connector.Save();
        }

        /// <summary>
        /// Change name of a panel connector
        /// </summary>
        public static void ModifyConnector(this PanelConnector connector, string name) {
            // Empty or whitespace-only names are stored as null. For example, "  " becomes null,
            // while " A " is kept as given.
            connector.Name = string.IsNullOrWhiteSpace(name) ? null : name;
            connector.Save();
        }

        /// <summary>
        /// For a bus device, each of its functions is disconnected from every panel connector it
        /// sits on. For a power device, each of its connectors is disconnected. DeleteConnection
        /// runs with its default setting, so any connector left empty is deleted as well. Other
        /// device types only open and commit the transaction.
        /// </summary>
        internal static void DisconnectDevice(AbstractDevice dev) {
            DB.Db.BeginTrans();
            try {
                if (dev.DeviceType == DeviceType.Bus) {
                    var funcs = dev.GetFunctions();
                    foreach (var func in funcs) {
                        var connectors = func.GetPanelConnectors();
                        foreach (var con in connectors) {
                            DeleteConnection(con, func);
                        }
                    }
                } else if (dev.DeviceType == DeviceType.Power) {
                    var pow = (PowerDevice)dev;
                    var connectors = pow.GetPanelConnectors();
                    foreach (var con in connectors) {
                        DeleteConnection(con, pow);
                    }
                    // IsConnected is cleared here only for power devices, after all of their
                    // connections have been deleted.
                    pow.IsConnected = false;
                }
                DB.Db.CommitTrans();
            } catch (Exception) {
                DB.Db.RollbackTrans();
                throw;
            }
        }
    }
}
