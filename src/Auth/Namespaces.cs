namespace GarroNor.ZDAPIIntegration { }
