global using LorraLia.CLink.Interop;
