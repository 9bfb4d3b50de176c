/*
 * Message-only exception that SplitPackageStore throws when a stored chunk's layout is invalid.
 */
using System;

namespace Melsatia.PackageStore {
    public class PackageStoreException : Exception {

        public PackageStoreException(String msg) : base(msg) {}

    }
}
