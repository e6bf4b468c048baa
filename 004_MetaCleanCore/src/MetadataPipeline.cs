namespace MetaClean.Core;
