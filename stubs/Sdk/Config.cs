namespace hundsun.t2sdk { public class CT2Configinterface{} }
