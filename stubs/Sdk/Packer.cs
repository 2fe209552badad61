namespace hundsun.t2sdk { public class CT2Packer{} public class CT2UnPacker{} public class T2PackerException : System.Exception{} }
