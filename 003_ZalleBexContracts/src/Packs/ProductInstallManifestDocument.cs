using System;
using System.Collections.Generic;

namespace ZalleBex.Contracts.Packs
{
    /// <summary>
    /// 产品安装清单文档。
    /// </summary>
    public sealed class ProductInstallManifestDocument
    {
        /// <summary>
        /// 安装清单 Schema 版本。
        /// </summary>
        public string SchemaVersion { get; set; } = "zallebex.product-install-manifest.v1";

        /// <summary>
        /// 当前产品的基本身份信息。
        /// </summary>
        public ProductInstallIdentityDescriptor Product { get; set; } = new ProductInstallIdentityDescriptor();

        /// <summary>
        /// 描述安装目录分层和用户数据目录。
        /// </summary>
        public ProductInstallLayoutDescriptor InstallLayout { get; set; } = new ProductInstallLayoutDescriptor();

        /// <summary>
        /// 声明当前产品依赖的共享组件和运行时工具包。
        /// </summary>
        public ProductInstallRequiresDescriptor Requires { get; set; } = new ProductInstallRequiresDescriptor();

        /// <summary>
        /// 安装文件清单。
        /// </summary>
        public List<ProductInstallFileDescriptor> Files { get; set; } = new List<ProductInstallFileDescriptor>();

        /// <summary>
        /// 卸载时的清理候选路径引用。
        /// </summary>
        public List<string> CleanupReferences { get; set; } = new List<string>();

        /// <summary>
        /// 安装清单的生成时刻（UTC）。
        /// </summary>
        public DateTime GeneratedAtUtc { get; set; }

        /// <summary>
        /// 安装清单签名节点。
        /// </summary>
        public ProductInstallManifestSignatureDescriptor Signature { get; set; }
    }

    /// <summary>
    /// 产品安装清单中的产品基本身份信息节点。
    /// </summary>
    public sealed class ProductInstallIdentityDescriptor
    {
        /// <summary>
        /// 产品唯一标识。
        /// </summary>
        public string ProductId { get; set; } = string.Empty;

        /// <summary>
        /// 显示名称。
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// 当前变体分组。
        /// </summary>
        public string VariantGroup { get; set; } = string.Empty;

        /// <summary>
        /// 当前变体标识。
        /// </summary>
        public string VariantId { get; set; } = string.Empty;

        /// <summary>
        /// 当前包所属市场标识。
        /// </summary>
        public string MarketId { get; set; } = string.Empty;

        /// <summary>
        /// 当前版本号。
        /// </summary>
        public string ProductVersion { get; set; } = string.Empty;

        /// <summary>
        /// 授权提供方标识。
        /// </summary>
        public string LicenseProvider { get; set; } = string.Empty;

        /// <summary>
        /// 授权模式。
        /// </summary>
        public string LicenseMode { get; set; } = string.Empty;

        /// <summary>
        /// 运行环境族群标识。
        /// </summary>
        public string RuntimeFamily { get; set; } = string.Empty;

        /// <summary>
        /// 目标进程。
        /// </summary>
        public string TargetProcess { get; set; } = string.Empty;

        /// <summary>
        /// 默认配置标识。
        /// </summary>
        public string ProfileId { get; set; } = string.Empty;
    }

    /// <summary>
    /// 产品安装清单中的安装目录与数据布局节点。
    /// </summary>
    public sealed class ProductInstallLayoutDescriptor
    {
        /// <summary>
        /// 安装根目录族群。
        /// </summary>
        public string InstallRootKind { get; set; } = "%LocalAppData%/ZalleBex";

        /// <summary>
        /// 产品独立目录的相对根路径。
        /// </summary>
        public string ProductRelativeRoot { get; set; } = string.Empty;

        /// <summary>
        /// 共享宿主目录使用的相对路径。
        /// </summary>
        public string SharedHostRelativeRoot { get; set; } = "shared/host/net48";

        /// <summary>
        /// 共享依赖目录使用的相对路径。
        /// </summary>
        public string SharedRuntimeKitRelativeRoot { get; set; } = "shared/rk";

        /// <summary>
        /// 产品的可变数据目录相对路径。
        /// </summary>
        public string UserDataRelativeRoot { get; set; } = string.Empty;
    }

    /// <summary>
    /// 当前产品在安装阶段所依赖的共享库与运行时工具包定义。
    /// </summary>
    public sealed class ProductInstallRequiresDescriptor
    {
        /// <summary>
        /// 共享库依赖项列表。
        /// </summary>
        public List<ProductInstallSharedDependency> Shared { get; set; }
            = new List<ProductInstallSharedDependency>();

        /// <summary>
        /// 运行时工具包依赖项列表。
        /// </summary>
        public List<ProductInstallRuntimeKitDependency> RuntimeKits { get; set; }
            = new List<ProductInstallRuntimeKitDependency>();
    }
}
