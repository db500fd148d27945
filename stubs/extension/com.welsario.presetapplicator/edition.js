// Stand-in for the bundled After Effects extension's build, which is another product: it holds only
// what JW Vault reads from it, the version and the edition.
var VERSION = "1.0.0";
var EDITION = "lite";
