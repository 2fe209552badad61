namespace hundsun.t2sdk { public class CT2Esbmsg{} public class CT2TagItem{} }
