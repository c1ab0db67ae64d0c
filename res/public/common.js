function toggle(id) {
	var e = document.getElementById(id);
	e.style.display = (e.style.display == "none") ? "block" : "none";
}
function showFormUpload() { toggle("divFormUpload"); }
function showChangeView() { toggle("divChangeView"); }
function showEdit() { toggle("divEdit"); }
function play(url) {
	var p = document.getElementById("audioplayer");
	p.src = url;
	p.play();
}
