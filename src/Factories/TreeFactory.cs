/*
 * Turns a flat list of file nodes, linked by TreeParentId to their parent's TreeId, into a tree of
 * catalogues and parameters. The root has id 0. While the tree is built recursively, every created
 * parameter is also collected into _allParameters. The constructor then filters that collection by
 * option type into the service parameter groups. It must build the tree first, because the filters
 * read only what the build collected. A node that fails to convert becomes an error entry in the
 * caller's status list and is logged, and the build carries on with its siblings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Interfaces;
using CommonFileConfigurationCommunication.Options;
using Jalmenex.Common.Tools.Logging;
using Jalmenex.CommonConfiguration.TreeNodes;
using Jalmenex.Configurer.Localization.Properties;
using AccessRight = Configurer.CommonObjects.ConfigurationClasses.AccessRights;
using ErrorLevel = Configurer.CommonObjects.DeviceInfoClasses.ErrorLevel;
using Parameter = Configurer.CommonObjects.ConfigurationClasses.Parameter;
using FileParameter = Jalmenex.CommonConfiguration.TreeNodes.Parameter;
using BrandResources = Jalmenex.Configurer.Brand.Properties.Resources;

namespace CommonFileConfigurationCommunication.Factories
{
    /// <summary>Фабрика создания дерева параметров</summary>
    internal class TreeFactory
    {
        /// <summary>Корень дерева</summary>
        internal ParameterCatalogue Root { get; }
        /// <summary>Параметры для чтения состояния сети</summary>
        internal IEnumerable<Parameter> OnlineCheckParameters { get; }
        /// <summary>Параметры для сохранения конфигурации</summary>
        internal IEnumerable<Parameter> SaveConfigParameters { get; }
        /// <summary>Параметры для проверки конфликтов</summary>
        internal IEnumerable<Parameter> ConflictCheckParameters { get; }
        /// <summary>Параметры для сервиса времени</summary>
        internal IEnumerable<Parameter> TimeServiceParameters { get; }
        /// <summary>
        /// Like the groups above, these hold the parameters carrying the option type named in the
        /// constructor.
        /// </summary>
        internal IEnumerable<Parameter> DeviceInfoParameters { get; }
        internal IEnumerable<Parameter> AttributesParameters { get; }
        internal IEnumerable<Parameter> VersionInfoParameters { get; }
        internal IEnumerable<Parameter> RebootParameters { get; }



        /// <summary>Список параметров (ветвей)</summary>
        public IReadOnlyList<Node> Nodes { get;}

        /// <summary>Конструктор класса TreeFactory</summary>
        /// <param name="nodes">Узлы</param>
        /// <param name="additionalStatuses">Список замечаний</param>
        internal TreeFactory(List<Node> nodes, List<AdditionalStatus> additionalStatuses)
        {
            // Must run before the selections below, because it is what fills _allParameters.
            Root = CreateTree(nodes, additionalStatuses);
            // Each selection is its own list. A parameter that carries several option types
            // appears in several groups.
            OnlineCheckParameters = SelectWithOptions<OnlineCheckOption>();
            ConflictCheckParameters = SelectWithOptions<ConflictCheckOption>();
            TimeServiceParameters = SelectWithOptions<TimeServiceOption>();
            DeviceInfoParameters = SelectWithOptions<DeviceInfoOption>();
            SaveConfigParameters = SelectWithOptions<SaveConfigOption>();
            AttributesParameters = SelectWithOptions<AttributesOption>();
            VersionInfoParameters = SelectWithOptions<VersionInfoOption>();
            RebootParameters = SelectWithOptions<RebootOption>();
        }

        /// <summary>Рекурсивное создание дерева</summary>
        /// <param name="root">Каталог верхнего уровня</param>
        /// <param name="id">Id узла</param>
        /// <param name="nodes">Список узлов</param>
        /// <param name="additionalStatuses">Список замечаний</param>
        [SuppressMessage("ReSharper", "RedundantIfElseBlock")]
        private void CreateSubTree(ParameterCatalogue root, int id, IList<Node> nodes, List<AdditionalStatus> additionalStatuses)
        {
            // All catalogues of a parent come before all of its parameters, each keeping input
            // order. The whole list is scanned on every call. A node whose TreeParentId matches no
            // created catalogue is never reached.
            var elements = nodes.Where(n => n is Catalog && n.TreeParentId == id).ToList();
            elements.AddRange(nodes.Where(n => n is FileParameter && n.TreeParentId == id));

            foreach (var element in elements)
            {
                try
                {
                    if (element is Catalog)
                    {
                        // The catalogue is attached before its children are built. If
                        // CreateCatalogue throws, nothing is attached and its whole subtree is
                        // skipped. The recursion assumes the ids form a hierarchy without cycles.
                        var newNode = CreateCatalogue(element as Catalog, root);
                        root.SubCatalogues.Add(newNode);
                        CreateSubTree(newNode, element.TreeId, nodes, additionalStatuses);
                    }

                    if (element is FileParameter)
                    {
                        // Each parameter is recorded both in its catalogue and in the flat list
                        // used by SelectWithOptions.
                        var newElem = ParameterFactory.CreateParameter(element as FileParameter, root);
                        root.Parameters.Add(newElem);
                        _allParameters.Add(newElem);
                    }
                }
                catch (Exception ex)
                {
                    // The message depends on the node kind. The catalogue message also receives
                    // the application title as a second format argument.
                    additionalStatuses.Add(new AdditionalStatus(ErrorLevel.Error, element is FileParameter
                        ? string.Format(Resources.FileConfiguration_ParameterConstructionError, element.Name)
                        : string.Format(Resources.FileConfiguration_CatalogConstructionError, element.Name,
                            BrandResources.AppTitleMessage)));
                    // The parent and node ids are logged so the failing position in the file can
                    // be found.
                    JalmenexLogging.LogErrorException(typeof(TreeFactory), "CreateTree", element.Name, ex,
                        $"ParentId {element.TreeParentId}, NodeId{element.TreeId}");
                }
            }
        }
        /// <summary>Создание дерева</summary>
        /// <param name="nodes">Коллекция узлов</param>
        /// <param name="additionalStatuses">Список замечаний</param>
        private ParameterCatalogue CreateTree(List<Node> nodes, List<AdditionalStatus> additionalStatuses)
        {
            // The root is an invisible container with an empty name, no parent, read access and id
            // 0, which top-level nodes name as their parent.
            var root = new ParameterCatalogue(string.Empty, string.Empty, new int[0],
                new List<ParameterCatalogue>(), new List<Parameter>(), null, new List<IOption>(), AccessRight.Read, 0);
            CreateSubTree(root, 0, nodes, additionalStatuses);
            return root;
        }

        /// <summary>Выбор параметров, содержащих опции определённого типа</summary>
        /// <typeparam name="T">Тип опции</typeparam>
        /// <returns>Параметры с опцией заданного типа</returns>
        private IEnumerable<Parameter> SelectWithOptions<T>()
        {
            var parameters = new List<Parameter>();
            // OfType matches the option type and its subclasses, so derived options also select a
            // parameter.
            parameters.AddRange(_allParameters.Where(par => par.Options.OfType<T>().Any()));
            return parameters;
        }

        /// <summary>Создание каталога</summary>
        /// <param name="node">Файловый каталог</param>
        /// <param name="parent">Родительский каталог</param>
        /// <returns>Созданный каталог</returns>
        private static ParameterCatalogue CreateCatalogue(Catalog node, ParameterCatalogue parent) =>
            new ParameterCatalogue(node.Name, "", new int[0],
                new List<ParameterCatalogue>(), new List<Parameter>(), parent, OptionsFactory.CreateOptions(node.Options),
                node.IsVisble ? AccessRight.ReadWrite : AccessRight.Hidden,
                node.TreeId);

        /// <summary>Список параметров</summary>
        private readonly List<Parameter> _allParameters = new List<Parameter>();
    }
}
