namespace EldaRen.Core;
