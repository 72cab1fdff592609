# Video for Windows stand-in (avifil32, msvfw32, user32 SetRect, gdi32 BitBlt) over FFmpeg's libavformat and cairo.
LIBS += $(OUT)/libEvleDexAvi.so
$(OUT)/libEvleDexAvi.so: avi.c
	@mkdir -p $(OUT)
	$(CC) $(CFLAGS) $(shell pkg-config --cflags libavformat libavcodec libavutil cairo) -shared -o $@ $< $(shell pkg-config --libs libavformat libavcodec libavutil cairo)
