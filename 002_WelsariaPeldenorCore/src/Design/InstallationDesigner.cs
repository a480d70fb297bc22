/*
 * Extension methods on Installation that create and delete its lines, CBus networks, buildings and
 * functional domains, find the links tied to a set of functions, and run design checks on the bus
 * devices. Most checks build SQL text with ids appended, read the rows forward-only through
 * Db.Forward, and turn each row into a model object or an id. The other checks walk the devices
 * held by the installation and leave per-device rules to BusDeviceDesigner, LineDesigner,
 * PowerDesigner and LinkDesigner. Deletions and supervision changes run inside
 * Db.BeginTrans/CommitTrans, and any exception rolls back and is rethrown. Results are reported
 * through the two nested analysis classes, whose setters are internal.
 */
namespace Welsaria.Peldenor.Core.Design
{
   using Library.Catalog;
   using Library.Products;
   using Library.Products.Tp1PowerSupply;
   using Library.WidgetTypes;
   using Model;
   using static Model.DB;
   using System;
   using System.Collections.Generic;
   using System.Linq;
   #region Contents
   /// <summary>
   /// Types pour l'analyse des installations
   /// </summary>
   public static class InstallationDesigner
   {
      /// <summary>
      /// Retourne une instance du modèle de l'installation
      /// </summary>
      public static Installation GetInstallation()
      {
         // The query has no where clause, so the model is loaded from the INSTALLATION recordset
         // as it comes back.
         var inst = new Installation();
         using (var rs = Db.Forward("select * from INSTALLATION", false))
         {
            inst.Load(rs);
         }
         // An installation read without a Guid gets one generated and saved at once, so the
         // returned model has a Guid set.
         if (inst.Guid == null)
            inst.UpdateGuid();

         return inst;
      }
      /// <summary>
      /// Modifie le guid
      /// </summary>
      public static void UpdateGuid(this Installation inst)
      {
         // A new random Guid replaces any existing one, and Save writes it to the database right
         // away.
         inst.Guid = Guid.NewGuid().ToString();
         inst.Save();
      }

      /// <summary>
      /// Crée une nouvelle ligne
      /// </summary>
      public static Line CreateLine(this Installation inst, int address)
      {
         // Only the address is set here; AddLine is what ties the line to the installation.
         var line = new Line
         {
            Address = address,
         };
         inst.AddLine(line);

         return line;
      }
      /// <summary>
      /// Supprime une ligne
      /// </summary>
      public static void DeleteLine(this Installation inst, Line line)
      {
         inst.RemoveLine(line);
      }

      /// <summary>
      /// Crée un nouveau réseau CBus
      /// </summary>
      public static CBusNetwork CreateCBusNetwork(this Installation inst, int address)
      {
         // Only the address is set here; AddCBusNetwork is what ties the network to the
         // installation.
         var network = new CBusNetwork
         {
            Address = address,
         };
         inst.AddCBusNetwork(network);

         return network;
      }
      /// <summary>
      /// Supprime un réseau CBus
      /// </summary>
      public static void DeleteCBusNetwork(this Installation inst, CBusNetwork network)
      {
         inst.RemoveCBusNetwork(network);
      }

      /// <summary>
      /// Builds a Building-type domain and inserts it through InsertDomain, which places it after
      /// sibbling when one is given.
      /// </summary>
      public static Domain CreateBuilding(this Installation inst, string name, Domain sibbling = null)
      {
         var domain = new Domain(DomainType.Building, name);
         InsertDomain(inst, domain, sibbling);
         return domain;
      }
      /// <summary>
      /// The domain is always added first. It is moved after domainInsert only when domainInsert is
      /// a building; a null or non-building domainInsert keeps the position chosen by AddDomain.
      /// </summary>
      internal static void InsertDomain(this Installation inst, Domain domain, Domain domainInsert = null)
      {
         inst.AddDomain(domain);
         if (domainInsert != null && domainInsert.DomainType == DomainType.Building)
         {
            DomainDesigner.MoveAfter(domain, domainInsert);
         }
      }
      public static void DeleteBuilding(this Installation inst, Domain building)
      {
         // The type check throws before any transaction starts, so nothing is opened for a wrong
         // argument.
         if (building.DomainType != DomainType.Building)
            throw new ArgumentException("The domain is not a building");

         // Child domains are removed recursively before the building itself, inside one
         // transaction. On failure the rollback undoes the partial removal and the original
         // exception propagates.
         Db.BeginTrans();
         try
         {
            Utils.RemoveDomainRec(building);
            inst.RemoveDomain(building);

            Db.CommitTrans();
         }
         catch (Exception)
         {
            Db.RollbackTrans();
            throw;
         }
      }
      /// <summary>
      /// Retourne la liste des liens de l'installation compatibles linkMap ou non avec une liste de fonctions.
      /// </summary>
      public static IReadOnlyCollection<Link> GetLinks(this Installation inst, IEnumerable<IFunction> funcs, bool linkMapOnly = false,
                                                       bool withPowerGroup = false, bool withConnectedPowerDevices = false)
      {
         // Both id lists start with -1 so each IN clause has at least one entry even when funcs
         // holds no function of that kind. For example, a single bus function with id 7 gives
         // "-1,7" for bus and "-1" for power.
         var sqlFnPower = "-1";
         var sqlFnBus = "-1";
         foreach (var func in funcs)
         {
            // Bus functions go to the bus list and power functions to the power list; functions of
            // any other type are ignored.
            switch (func.FunctionType)
            {
               case FunctionType.Bus:
                  sqlFnBus += "," + func.Id;
                  // With withConnectedPowerDevices, the power functions connected to each bus
                  // function are added as well. A BusFunction that carries only the Id is enough
                  // to query its connections.
                  if (withConnectedPowerDevices)
                  {
                     // Recherche des fonctions alimentations liés aux fonctions bus
                     var busFunc = new BusFunction { Id = func.Id };
                     foreach (var pf in busFunc.GetConnectedFunctions())
                     {
                        // Only connected functions whose device is a power device are kept. They
                        // are expanded to their whole power group when withPowerGroup is set, and
                        // added one by one otherwise.
                        if (pf.Device.DeviceType == DeviceType.Power)
                        {
                           if (withPowerGroup)
                           {
                              // Recherche des fonctions qui correspondent au groupe des fonctions power
                              var grpPower = PowerDesigner.GetGroup((PowerDevice)pf);
                              foreach (var pwrUpdate in grpPower)
                                 sqlFnPower += "," + pwrUpdate.Id;
                           }
                           else
                           {
                              // Ajout des fonctions power une par une
                              sqlFnPower += "," + pf.Id;
                           }
                        }
                     }
                  }
                  break;
               case FunctionType.Power:
                  // Power functions follow the same rule: the whole PowerDesigner group when
                  // withPowerGroup is set, the function alone otherwise.
                  if (withPowerGroup)
                  {
                     //Recherche des fonctions qui correspondent au groupe des fonctions power
                     var grpPower = PowerDesigner.GetGroup((PowerDevice)func);
                     foreach (var pwrUpdate in grpPower)
                        sqlFnPower += "," + pwrUpdate.Id;
                  }
                  else
                  {
                     // Ajout des fonctions power une par une
                     sqlFnPower += "," + func.Id;
                  }
                  break;
            }
         }

         var powerOnly = "";
         // linkMapOnly adds LINK_TYPE = 1 to both halves of the query, so each half is filtered
         // the same way.
         if (linkMapOnly)
            powerOnly = " and L.LINK_TYPE = 1";

         // Links reached through power-device members and links reached through function members
         // are combined. UNION drops identical rows, so a link found by both halves appears once.
         var sql = "Select L.* ";
         sql += " from LINK_MEMBER_POWER_DEVICE M, LINK L";
         sql += " where M.FN_ID in (" + sqlFnPower + ")";
         sql += " and M.LINK_ID = L.LINK_ID" + powerOnly;
         sql += " union ";
         sql += " select L.* ";
         sql += " from LINK_MEMBER_FUNCTION M, LINK L";
         sql += " where M.FN_ID in (" + sqlFnBus + ")";
         sql += " and M.LINK_ID = L.LINK_ID" + powerOnly;

         var links = new List<Link>();
         // Each row becomes a Link bound back to inst, so callers can reach the installation from
         // the result.
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               var link = new Link();
               link.Load(rs);
               link.Installation = inst;
               links.Add(link);

               rs.MoveNext();
            }
         }

         return links;
      }
      /// <summary>
      /// Retourne la liste des liens electriques compatibles d'une liste de fonctions.
      /// </summary>
      public static IReadOnlyCollection<LinkElec> GetLinksElec(IEnumerable<IFunction> funcs)
      {
         // Same id lists as GetLinks, but with no group or connection expansion. The links
         // returned here have no installation assigned.
         var sqlFnPower = "-1";
         var sqlFnBus = "-1";
         foreach (var func in funcs)
         {
            switch (func.FunctionType)
            {
               case FunctionType.Bus:
                  sqlFnBus += "," + func.Id;
                  break;
               case FunctionType.Power:
                  sqlFnPower += "," + func.Id;
                  break;
            }
         }

         // Same two-part union as GetLinks, run over the electrical link tables and joined on
         // LE_ID.
         var sql = "Select L.* ";
         sql += " from LINK_ELEC_MEMBER_POWER_DEVICE M, LINK_ELEC L";
         sql += " where M.FN_ID in (" + sqlFnPower + ")";
         sql += " and M.LE_ID = L.LE_ID";
         sql += " union ";
         sql += " select L.* ";
         sql += " from LINK_ELEC_MEMBER_FUNCTION M, LINK_ELEC L";
         sql += " where M.FN_ID in (" + sqlFnBus + ")";
         sql += " and M.LE_ID = L.LE_ID";

         var links = new List<LinkElec>();
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               var link = new LinkElec();
               link.Load(rs);
               links.Add(link);

               rs.MoveNext();
            }
         }

         return links;
      }
      /// <summary>
      /// Vérifie que les lignes ne contienne pas plus de 254 devices installés
      /// </summary>
      public static IReadOnlyCollection<int> CheckKnxLinesPopulation(this Installation inst)
      {
         // Counts devices per line, keeping only devices whose SDEV_IA is at most 255, and reports
         // the LINE_ID of each line over 254. A line with 255 counted devices is reported; one
         // with 254 is not.
         var lst = new List<int>();
         var sql = "select L.LINE_ID, L.LINE_ADDRESS, count(D.DEV_ID) as num from LINE L left join SMODE_DEVICE D " +
                   "on L.LINE_ID = D.LINE_ID where L.INST_ID = " + inst.Id + " and D.SDEV_IA <= 255 group by L.LINE_ID, L.LINE_ADDRESS";
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               if (rs.Int("num", 0) > 254)
                  lst.Add(rs.Int("LINE_ID", 0));

               rs.MoveNext();
            }
         }
         return lst;
      }
      /// <summary>
      /// Retourne la liste des segments contenant plus de 64 devices.
      /// </summary>
      public static IReadOnlyCollection<Tuple<int, int>> CheckKnxSegmentsPopulation(this Installation inst)
      {
         var lst = new List<Tuple<int, int>>();
         // Grouping also by SDEV_SEGMENT gives one count per segment of each line. A segment is
         // reported as (LINE_ID, SDEV_SEGMENT) once it holds 65 or more counted devices.
         var sql = "select L.LINE_ID, D.SDEV_SEGMENT, count(D.DEV_ID) as num from LINE L left join SMODE_DEVICE D " +
                   "on L.LINE_ID = D.LINE_ID where L.INST_ID = " + inst.Id + " and D.SDEV_IA <= 255 group by L.LINE_ID, L.LINE_ADDRESS, D.SDEV_SEGMENT";
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               if (rs.Int("num", 0) > 64)
                  lst.Add(new Tuple<int, int>(rs.Int("LINE_ID", 0), rs.Int("SDEV_SEGMENT", 0)));

               rs.MoveNext();
            }
         }
         return lst;
      }
      /// <summary>
      /// Verifie que les alimentation TP1 sont correctements disposés par rapport à la consommation des devices
      /// </summary>
      public static IEnumerable<SegmentConsumptionAnalysis> CheckTp1Power(this Installation inst)
      {
         // Lines are indexed by Id for lookup. The first pass builds one analysis per (line,
         // segment) key: SMode devices add their consumption, and TP1 power supply devices raise
         // the supply count and set Power.
         var lines = inst.GetLines().ToDictionary(l => l.Id);
         var consumptionDic = new Dictionary<string, SegmentConsumptionAnalysis>();
         foreach (BusDevice device in inst.GetDevices(DeviceType.Bus))
         {
            if (device.BusType == BusType.SMode || device.BusType == BusType.Tp1PowerSupply)
            {
               var physDevice = (IKnxPhysicalDevice)device.PhysicalDevice;
               var key = SegmentConsumptionAnalysis.GetKey(physDevice.LineId, physDevice.Segment);
               // TryGetValue leaves cons null for an unseen key, so an analysis is created and
               // stored. A device whose LineId is not among the installation's lines makes the
               // lines indexer throw.
               consumptionDic.TryGetValue(key, out var cons);
               if (cons == null)
               {
                  cons = new SegmentConsumptionAnalysis(lines[physDevice.LineId], physDevice.Segment);
                  consumptionDic[key] = cons;
               }
               if (device.BusType == BusType.SMode)
                  cons.Consumption += BusDeviceDesigner.GetConsumption(device);
               else
               {
                  cons.PowerSuppliesCount++;
                  // Power is assigned, not added, so with several supplies only the last one's
                  // power remains. Such a segment is marked TooManyPowerSupplies below anyway.
                  cons.Power = Tp1PowerSupplyDeviceDesigner.GetPower(device);
               }
            }
         }

         // Non-deprecated TP1 power supply products from the catalog, used below to look for a
         // smaller supply that still covers the consumption.
         var cat = LibraryManager.CatalogWithoutDeprecated.Where(p => p.BusType == BusType.Tp1PowerSupply).Select(p => (Tp1PowerSupplyProduct)p.Extension).ToList();
         foreach (var cons in consumptionDic.Values)
         {
            // The order of the tests matters: too many supplies comes first, then consumption
            // above power, then the catalog check. Example: a non-main line with consumption 0 and
            // power 640 is TooManyPowerSupplies. A segment with consumption but no supply has
            // Power 0 and ends as TooMuchConsumption.
            if (cons.PowerSuppliesCount > 1 || (cons.Consumption == 0 && cons.Power > 0 && !LineDesigner.IsMainLine(cons.Line)))
            {
               // S'il y a plus d'une alim par segment, ou que la consommation = 0 et que l'alim != 0 et que ce n'est pas la ligne principale => erreur
               cons.Status = SegmentConsumptionAnalysis.AnalysisStatus.TooManyPowerSupplies;
            }
            else if (cons.Consumption > cons.Power)
            {
               cons.Status = SegmentConsumptionAnalysis.AnalysisStatus.TooMuchConsumption;
            }
            else
            {
               // Looks for the smallest catalog power that is at least the consumption and below
               // the installed power. Example: consumption 150, power 640 and a catalog of 160,
               // 320 and 640 give 160.
               var optPower = cons.Power;
               foreach (var product in cat)
               {
                  if (product.Power >= cons.Consumption && product.Power < optPower)
                     optPower = product.Power;
               }
               if (optPower < cons.Power)
               {
                  // Power now holds the suggested catalog value rather than the installed supply's
                  // power.
                  cons.Power = optPower;
                  cons.Status = SegmentConsumptionAnalysis.AnalysisStatus.TooMuchPower;
               }
            }
         }

         // When the installation has exactly one main line and no TP1 power supply sits on it, its
         // segment 1 entry is set to MissingPowerSupplyInMainLine. This replaces any analysis
         // already stored for that key.
         var mainLines = inst.GetLines().Where(l => LineDesigner.IsMainLine(l)).ToList();
         if (mainLines.Count == 1)
         {
            var mainLine = mainLines[0];
            var ps = mainLine.GetDevices(0, BusType.Tp1PowerSupply);
            if (ps.Count == 0)
            {
               // Pas d'alim => message d'erreur spécial
               consumptionDic[SegmentConsumptionAnalysis.GetKey(mainLine.Id, 1)] = new SegmentConsumptionAnalysis(mainLine, 1)
               {
                  Status = SegmentConsumptionAnalysis.AnalysisStatus.MissingPowerSupplyInMainLine
               };
            }
         }

         return consumptionDic.Values.ToList();
      }
      /// <summary>
      /// Verifie que les lignes ne soient pas surchargé
      /// </summary>
      public static IEnumerable<LineCouplerAnalysis> CheckLineCouplers(this Installation inst)
      {
         // Each non-main line is checked on its own: couplers and repeaters are counted, and the
         // segments used by its other devices are marked.
         var lst = new List<LineCouplerAnalysis>();
         var dev = inst.GetBusDevices(BusType.SMode);
         var lines = inst.GetLines();

         var nonMainLines = lines.Where(l => !LineDesigner.IsMainLine(l)).ToList();
         foreach (var line in nonMainLines)
         {
            int repeaters = 0, couplers = 0;
            // Five slots means a device segment outside 0 to 4 makes the index throw.
            var segs = new bool[5];
            foreach (var d in dev.Where(d => ((SModeDevice)d.PhysicalDevice).LineId == line.Id))
            {
               var physDevice = (SModeDevice)d.PhysicalDevice;
               if (BusDeviceDesigner.IsLineCoupler(d))
               {
                  var lct = BusDeviceDesigner.GetLineCouplerType(d);
                  if (lct == LineCouplerType.LineCoupler)
                     couplers++;
                  else
                     repeaters++;
                  // Couplers and repeaters are skipped after counting, so they do not mark a
                  // segment as used.
                  continue;
               }
               segs[physDevice.Segment] = true;
            }
            // The expected number of repeaters is one less than the number of used segments, and
            // never below zero. Example: 3 used segments need 2 repeaters, so finding 1 gives
            // TooFewRepeaters with counts 1 and 3.
            var nbSegments = segs.Count(s => s);

            if (repeaters != Math.Max(nbSegments - 1, 0))
               lst.Add(new LineCouplerAnalysis(line, (repeaters > Math.Max(nbSegments - 1, 0)) ? LineCouplerAnalysis.AnalysisStatus.TooManyRepeaters : LineCouplerAnalysis.AnalysisStatus.TooFewRepeaters,
                  repeaters, nbSegments));

            // When there is more than one non-main line, each one must hold exactly one line
            // coupler. With a single non-main line, any coupler is reported as TooManyCouplers.
            if (nonMainLines.Count > 1)
            {
               if (couplers != 1)
                  lst.Add(new LineCouplerAnalysis(line, (couplers > 1) ? LineCouplerAnalysis.AnalysisStatus.TooManyCouplers : LineCouplerAnalysis.AnalysisStatus.TooFewCouplers, couplers));
            }
            else if (couplers > 0)
               lst.Add(new LineCouplerAnalysis(line, LineCouplerAnalysis.AnalysisStatus.TooManyCouplers, couplers));
         }

         // Main lines are checked only when there are several of them; each must then hold exactly
         // one line coupler.
         var mainLines = lines.Where(l => LineDesigner.IsMainLine(l)).ToList();
         if (mainLines.Count > 1)
         {
            foreach (var line in mainLines)
            {
               int couplers = 0;
               foreach (var d in dev.Where(d => ((SModeDevice)d.PhysicalDevice).LineId == line.Id))
               {
                  var physDevice = (SModeDevice)d.PhysicalDevice;
                  if (BusDeviceDesigner.IsLineCoupler(d) && BusDeviceDesigner.GetLineCouplerType(d) == LineCouplerType.LineCoupler)
                     couplers++;
               }

               if (couplers != 1 && couplers != 1) lst.Add(new LineCouplerAnalysis(line, (couplers > 1) ?
                  LineCouplerAnalysis.AnalysisStatus.TooManyCouplers : LineCouplerAnalysis.AnalysisStatus.TooFewCouplers, couplers));
            }
         }

         return lst;
      }
      /// <summary>
      /// Verifie l'IA des coupleurs
      /// </summary>
      public static IReadOnlyCollection<BusDevice> CheckLineCouplerIA(this Installation inst)
      {
         // Lists repeaters whose Ia is 0 and line couplers whose Ia is not 0. Couplers of any
         // other type are ignored.
         var lst = new List<BusDevice>();
         var dev = inst.GetBusDevices(BusType.SMode);
         foreach (var d in dev)
         {
            if (BusDeviceDesigner.IsLineCoupler(d))
            {
               var physDevice = (SModeDevice)d.PhysicalDevice;
               var lct = BusDeviceDesigner.GetLineCouplerType(d);
               if (lct == LineCouplerType.Repeater && physDevice.Ia == 0)
                  lst.Add(d);
               else if (lct == LineCouplerType.LineCoupler && physDevice.Ia != 0)
               {
                  lst.Add(d);
               }
            }
         }

         return lst;
      }
      /// <summary>
      /// L'IA de chaque device doit être unique dans chaque ligne
      /// </summary>
      public static IReadOnlyCollection<string> CheckUniqueIA(this Installation inst)
      {
         // The self-join returns each clashing pair twice, as (A,B) and (B,A). A key is stored
         // only when its reverse is not already in the set, so each pair is reported once as
         // "id|id". Example: devices 3 and 8 share an IA, so "3|8" is kept and "8|3" is skipped.
         var setID = new HashSet<string>();
         var sql = "select D1.DEV_ID as ID1, D2.DEV_ID as ID2 from SMODE_DEVICE D1, SMODE_DEVICE D2 where D1.LINE_ID = D2.LINE_ID and D1.SDEV_IA = d2.SDEV_IA and D1.SDEV_IA <= 255 and D2.SDEV_IA <= 255 and D1.DEV_ID <> D2.DEV_ID";
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               var idA = rs.Int("ID1", 0) + "|" + rs.Int("ID2", 0);
               var idB = rs.Int("ID2", 0) + "|" + rs.Int("ID1", 0);
               if (!setID.Contains(idB))
                  setID.Add(idA);
               rs.MoveNext();
            }
         }

         return setID.ToList();
      }

      /// <summary>
      /// Retourne la liste des Ids des fonctions qui ne sont pas connectées du tout
      /// </summary>
      public static IReadOnlyCollection<int> CheckPowerConnected(this Installation inst)
      {
         // Returns power devices of this installation whose DEV_ID is not in any power connection
         // that also has a bus function connection.
         var lst = new List<int>();
         var sql = "select DEV_ID from POWER_DEVICE where INST_ID = " + inst.Id +
                   " and DEV_ID not in (select PC.DEV_ID from POWER_CONNECTION PC, BUS_FUNCTION_CONNECTION FC where PC.PC_ID = FC.PC_ID)";
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               lst.Add(rs.Int("DEV_ID", 0));
               rs.MoveNext();
            }
         }
         return lst;
      }
      /// <summary>
      /// Retourne la liste des Ids des fonctions qui ne font partie d'aucune liaison et qui ne sont pas liées à une liaison par le groupe de leurs fonctions power.
      /// </summary>
      public static IReadOnlyCollection<int> CheckPowerLinked(this Installation inst)
      {
         var lst = new List<int>();
         // Starts from power devices that are not a direct member of any link. Those flagged
         // PDEV_LINKED_TO_POWER are dropped from the result when their power group reaches at
         // least one link.
         var sql = "select DEV_ID,PDEV_LINKED_TO_POWER from POWER_DEVICE where INST_ID = " + inst.Id +
                   " and DEV_ID not in (select FN_ID from LINK_MEMBER_POWER_DEVICE)";
         using (var rs = Db.Forward(sql, false))
         {
            while (!rs.EOF)
            {
               var add = false;
               var pwrDev = new PowerDevice();
               if (rs.Bool("PDEV_LINKED_TO_POWER", false))
               {
                  pwrDev.LoadFromId(rs.Int("DEV_ID", 0));
                  var powerFunctions = pwrDev.GetFunctions();
                  // The positional arguments mean linkMapOnly false and withPowerGroup true, so
                  // links of any type reached through the whole power group count.
                  var linkmaps = GetLinks(inst, powerFunctions, false, true);
                  add = linkmaps.Count > 0;
               }
               if (!add)
                  lst.Add(rs.Int("DEV_ID", 0));

               rs.MoveNext();
            }
         }
         return lst;
      }

      /// <summary>
      /// Retourne la liste des liens qui ne sont pas complets
      /// </summary>
      public static IEnumerable<Link> CheckLinkComplete(this Installation inst)
      {
         var lst = new List<Link>();
         // Only links that LinkDesigner considers computable are checked; those whose functions
         // fail HasValidFunctions are returned.
         foreach (var link in inst.GetLinks(false).Where(l => LinkDesigner.IsComputable(l)))
         {
            if (!LinkDesigner.HasValidFunctions(link))
               lst.Add(link);
         }
         return lst;
      }

      /// <summary>
      /// Retourne la liste de devices pour lequels on peut changer des attributs physiques, mais ne peuvent plus être liés logiquement
      /// </summary>
      public static IEnumerable<Tuple<IFunction, Link>> CheckFunctionCompatible(this Installation inst)
      {
         var lst = new List<Tuple<IFunction, Link>>();
         foreach (var link in inst.GetLinks(false).Where(l => LinkDesigner.IsComputable(l)))
         {
            // Links with forced group addresses are skipped. In the others, each function is
            // tested for linkability against all the functions of its link.
            if (!LinkDesigner.HasForcedGroupAddresses(link))
            {
               var functions = link.GetFunctions();
               foreach (var func in functions)
               {
                  if (!LinkDesigner.IsLinkable(func, functions, true))
                  {
                     lst.Add(new Tuple<IFunction, Link>(func, link));
                     // For a link of at most two functions, the first failing function ends the
                     // scan, so such a link yields at most one pair.
                     if (functions.Count <= 2)
                        break;
                  }
               }
            }
         }
         return lst;
      }

      /// <summary>
      /// Crée un nouveau domaine fonctionnel
      /// </summary>
      public static Link CreateFunctionalDomain(this Installation inst, string name)
      {
         // A functional domain is stored as a Link of type Functional and registered through
         // AddFunctionalDomain.
         var link = new Link
         {
            LinkType = LinkType.Functional,
            Name = name,
         };
         inst.AddFunctionalDomain(link);

         return link;
      }

      /// <summary>
      /// Only saves the link; the caller is expected to have changed its properties first.
      /// </summary>
      public static void ModifyFunctionalDomain(this Link functionalDomain)
      {
         functionalDomain.Save();
      }

      /// <summary>
      /// Supprime un domaine fonctionnel
      /// </summary>
      public static void DeleteFunctionalDomain(this Installation inst, Link functionalDomain)
      {
         // RemovingLink runs before the domain is detached, inside one transaction that is rolled
         // back and rethrown on failure.
         Db.BeginTrans();
         try
         {
            LinkDesigner.RemovingLink(functionalDomain);
            inst.RemoveFunctionalDomain(functionalDomain);
            Db.CommitTrans();
         }
         catch (Exception)
         {
            Db.RollbackTrans();
            throw;
         }
      }
      /// <summary>
      /// Indique qu'on utilise KNX dans l'installation
      /// </summary>
      public static bool UsesKNX(this Installation inst)
      {
         // True as soon as the installation holds at least one SMode bus device.
         return inst.GetBusDevices(BusType.SMode).Count > 0;
      }
      /// <summary>
      /// Synchronise les caractéristiques d'un device avec le catalogue
      /// </summary>
      public static void SyncWithLibrary(this Installation inst)
      {
         // Each device returned for DeviceType.NotSet is dispatched by its own type; types other
         // than Bus and Power are skipped.
         foreach (var device in inst.GetDevices(DeviceType.NotSet))
         {
            if (device.DeviceType == DeviceType.Bus)
               BusDeviceDesigner.SyncWithLibrary((BusDevice)device);
            else if (device.DeviceType == DeviceType.Power)
               PowerDesigner.SyncWithLibrary((PowerDevice)device);
         }
      }
      /// <summary>
      /// Liste les coupleurs IP d'une installation
      /// </summary>
      public static IReadOnlyCollection<BusDevice> GetIpCouplers(this Installation inst)
      {
         return inst.GetBusDevices(BusType.SMode).Where(dev => BusDeviceDesigner.IsIpCoupler(dev)).ToList();
      }

      /// <summary>
      /// Contient le supervision ?
      /// </summary>
      public static int UsesSupervision(this Installation inst, SupervisionType svType)
      {
         // Returns a count rather than a flag: the number of bus devices with standard supervision
         // for Standard, and 0 for every other type.
         if (svType == SupervisionType.Standard)
            return inst.GetDevices(DeviceType.Bus).Cast<BusDevice>().Where(dev => BusDeviceDesigner.IsStandardSupervision(dev)).Count();

         return 0;
      }

      /// <summary>
      /// Défini l'état du supervision
      /// </summary>
      public static void SetSupervisionState(this Installation inst, SupervisionType svType, BusDeviceBusState busState, bool strict = false)
      {
         // Validation and StructuredAddressing return before any device is read or any transaction
         // is opened.
         if (svType == SupervisionType.Validation || svType == SupervisionType.StructuredAddressing)
            return;

         IReadOnlyCollection<AbstractDevice> devices = null;
         if (svType == SupervisionType.Standard || svType == SupervisionType.Scene)
            devices = inst.GetDevices(DeviceType.Bus);

         Db.BeginTrans();
         try
         {
            foreach (BusDevice dev in devices)
            {
               if (svType == SupervisionType.Standard || svType == SupervisionType.Scene)
               {
                  // Scene uses the same IsStandardSupervision filter as Standard. All bus state
                  // changes share one transaction.
                  if (BusDeviceDesigner.IsStandardSupervision(dev))
                     BusDeviceDesigner.SetBusState(dev, busState, strict);
               }
            }

            Db.CommitTrans();
         }
         catch (Exception)
         {
            Db.RollbackTrans();
            throw;
         }
      }

      /// <summary>
      /// Résultat de l'analyse de la consommation d'un segment
      /// </summary>
      public class SegmentConsumptionAnalysis
      {
         /// <summary>
         /// Result for one (line, segment). After a TooMuchPower status, Power holds the suggested
         /// catalog value.
         /// </summary>
         public Line Line { get; }
         public int Segment { get; }
         public double Consumption { get; internal set; }
         public double Power { get; internal set; }
         public int PowerSuppliesCount { get; internal set; }
         public AnalysisStatus Status { get; internal set; }

         internal SegmentConsumptionAnalysis(Line line, int segment)
         {
            Line = line;
            Segment = segment;
            Status = AnalysisStatus.OK;
         }

         internal static string GetKey(int line, int segment)
         {
            return line + " " + segment;
         }

         public enum AnalysisStatus
         {
            OK = 0,
            TooMuchConsumption = 1,
            TooMuchPower = 2,
            TooManyPowerSupplies = 3,
            MissingPowerSupplyInMainLine = 4,
         }
      }

      /// <summary>
      /// Résultat de l'analyse des coupleurs d'une ligne
      /// </summary>
      public class LineCouplerAnalysis
      {
         public Line Line { get; }
         public int CouplersCount { get; internal set; }
         public int SegmentsCount { get; internal set; }
         public AnalysisStatus Status { get; internal set; }

         /// <summary>
         /// The repeater count is stored in CouplersCount, so that property holds repeaters for
         /// repeater statuses and couplers otherwise.
         /// </summary>
         internal LineCouplerAnalysis(Line line, AnalysisStatus status, int repeatersCount, int segmentsCount)
         {
            Line = line;
            Status = status;
            CouplersCount = repeatersCount;
            SegmentsCount = segmentsCount;
         }

         /// <summary>
         /// Used for coupler statuses; SegmentsCount keeps its default of 0 here.
         /// </summary>
         internal LineCouplerAnalysis(Line line, AnalysisStatus status, int couplersCount)
         {
            Line = line;
            Status = status;
            CouplersCount = couplersCount;
         }

         /// <summary>
         /// There is no OK value because only lines with a problem are reported.
         /// </summary>
         public enum AnalysisStatus
         {
            TooFewRepeaters = 1,
            TooManyRepeaters = 2,
            TooFewCouplers = 3,
            TooManyCouplers = 4,
         }
      }
   }
   #endregion Contents
}
