// stand-in content for the site stand-in, not the real site
var Sx={r1:function(a){a.reverse()},s2:function(a,b){a.splice(0,b)},w3:function(a,b){var c=a[0];a[0]=a[b%a.length];a[b%a.length]=c}};
var Qd=function(a){a=a.split("");Sx.w3(a,5);Sx.r1(a,12);Sx.s2(a,2);Sx.w3(a,9);return a.join("")};
function Zk(b,c){if(c.s)b.set("signature",Qd(c.s))}
