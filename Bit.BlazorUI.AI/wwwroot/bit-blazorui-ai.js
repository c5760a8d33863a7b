// The browser half of Bit.BlazorUI.AI: the functions the chat components call through IJSRuntime
// (window.BitBlazorUI.Ai*). Served as _content/Bit.BlazorUI.AI/bit-blazorui-ai.js.
(function () {
    const BitBlazorUI = window.BitBlazorUI = window.BitBlazorUI || {};
    const safe = (promise) => promise && promise.catch && promise.catch(() => { });

    // The message list: the root element is the scroller; a pin means "stuck to the latest message".
    const lists = {};
    BitBlazorUI.AiMessageList = {
        observe(id, element, dotnetObj, autoScroll) {
            BitBlazorUI.AiMessageList.dispose(id);
            if (!element) return;
            const state = lists[id] = { element, dotnetObj, autoScroll, pinned: true };
            const nearBottom = () => element.scrollHeight - element.scrollTop - element.clientHeight < 32;
            state.onScroll = () => {
                const pinned = nearBottom();
                if (pinned !== state.pinned) { state.pinned = pinned; safe(dotnetObj.invokeMethodAsync('OnPinnedChange', pinned)); }
                if (element.scrollTop < 8 && !pinned) safe(dotnetObj.invokeMethodAsync('OnStartReached'));
            };
            element.addEventListener('scroll', state.onScroll, { passive: true });
            state.observer = new MutationObserver((mutations) => {
                // A message the user just sent brings the list back to the latest.
                const sent = mutations.some(m => Array.from(m.addedNodes).some(n => n.classList && n.classList.contains('bit-aicms-usr')));
                if (sent && !state.pinned) { state.pinned = true; safe(dotnetObj.invokeMethodAsync('OnPinnedChange', true)); }
                if (state.autoScroll && state.pinned) element.scrollTop = element.scrollHeight;
            });
            state.observer.observe(element, { childList: true, subtree: true, characterData: true });
            if (autoScroll) element.scrollTop = element.scrollHeight;
        },
        setAutoScroll(id, autoScroll) { if (lists[id]) lists[id].autoScroll = autoScroll; },
        scrollToBottom(id, element, smooth) {
            const target = element || (lists[id] && lists[id].element);
            if (!target) return;
            target.scrollTo({ top: target.scrollHeight, behavior: smooth ? 'smooth' : 'auto' });
            if (lists[id]) lists[id].pinned = true;
        },
        dispose(id) {
            const state = lists[id];
            if (!state) return;
            state.element.removeEventListener('scroll', state.onScroll);
            state.observer.disconnect();
            delete lists[id];
        }
    };

    // The composer.
    const hooks = {};
    const unhook = (key) => { const off = hooks[key]; if (off) { off(); delete hooks[key]; } };
    const toComposerFile = (file) => ({
        name: file.name,
        contentType: file.type || null,
        size: file.size,
        content: DotNet.createJSStreamReference(file),
        previewUrl: file.type && file.type.startsWith('image/') ? URL.createObjectURL(file) : null
    });
    BitBlazorUI.AiPromptInput = {
        autoResize(textarea, maxRows) {
            if (!textarea) return;
            const style = getComputedStyle(textarea);
            const line = parseFloat(style.lineHeight) || 20;
            const padding = parseFloat(style.paddingTop) + parseFloat(style.paddingBottom);
            textarea.style.height = 'auto';
            textarea.style.height = Math.min(textarea.scrollHeight, line * maxRows + padding) + 'px';
        },
        focus(element) { element && element.focus && element.focus(); },
        click(element) { element && element.click && element.click(); },
        previewFromInput(input, index, name) {
            const file = input && input.files && input.files[index];
            if (!file || (name && file.name !== name) || !file.type.startsWith('image/')) return null;
            return URL.createObjectURL(file);
        },
        revokePreview(url) { if (url && url.startsWith('blob:')) URL.revokeObjectURL(url); },
        registerPaste(id, element, dotnetObj, maxSize, disabled) {
            unhook('paste' + id);
            if (!element || disabled) return;
            const handler = (e) => {
                const files = Array.from((e.clipboardData && e.clipboardData.files) || []);
                if (!files.length) return;
                e.preventDefault();
                files.forEach(f => safe(dotnetObj.invokeMethodAsync('OnPastedFile', toComposerFile(f))));
            };
            element.addEventListener('paste', handler);
            hooks['paste' + id] = () => element.removeEventListener('paste', handler);
        },
        unregisterPaste(id) { unhook('paste' + id); },
        registerDrop(id, element, dotnetObj, maxSize, disabled) {
            unhook('drop' + id);
            if (!element || disabled) return;
            let depth = 0;
            const hasFiles = (e) => e.dataTransfer && Array.from(e.dataTransfer.types || []).includes('Files');
            const enter = (e) => { if (!hasFiles(e)) return; e.preventDefault(); if (depth++ === 0) safe(dotnetObj.invokeMethodAsync('OnDragStateChanged', true)); };
            const over = (e) => { if (hasFiles(e)) e.preventDefault(); };
            const leave = () => { if (depth > 0 && --depth === 0) safe(dotnetObj.invokeMethodAsync('OnDragStateChanged', false)); };
            const drop = (e) => {
                if (!hasFiles(e)) return;
                e.preventDefault();
                depth = 0;
                safe(dotnetObj.invokeMethodAsync('OnDragStateChanged', false));
                Array.from(e.dataTransfer.files).forEach(f => safe(dotnetObj.invokeMethodAsync('OnDroppedFile', toComposerFile(f))));
            };
            element.addEventListener('dragenter', enter);
            element.addEventListener('dragover', over);
            element.addEventListener('dragleave', leave);
            element.addEventListener('drop', drop);
            hooks['drop' + id] = () => {
                element.removeEventListener('dragenter', enter);
                element.removeEventListener('dragover', over);
                element.removeEventListener('dragleave', leave);
                element.removeEventListener('drop', drop);
            };
        },
        unregisterDrop(id) { unhook('drop' + id); },
        getCaret(textarea) { return textarea && typeof textarea.selectionStart === 'number' ? textarea.selectionStart : null; },
        setCaret(textarea, position) { if (textarea && textarea.setSelectionRange) { textarea.focus(); textarea.setSelectionRange(position, position); } },
        readDraft(key) { try { return localStorage.getItem('bit-ai-draft:' + key); } catch { return null; } },
        writeDraft(key, text) { try { localStorage.setItem('bit-ai-draft:' + key, text); } catch { } },
        clearDraft(key) { try { localStorage.removeItem('bit-ai-draft:' + key); } catch { } },
        // Enter submits (the component handles the key); only the newline the browser would insert is kept out.
        registerSubmitKey(id, textarea, submitOnEnter) {
            unhook('key' + id);
            if (!textarea || !submitOnEnter) return;
            const handler = (e) => { if (e.key === 'Enter' && !e.shiftKey && !e.isComposing && !e.ctrlKey && !e.altKey && !e.metaKey) e.preventDefault(); };
            textarea.addEventListener('keydown', handler);
            hooks['key' + id] = () => textarea.removeEventListener('keydown', handler);
        },
        unregisterSubmitKey(id) { unhook('key' + id); }
    };

    BitBlazorUI.AiCopyButton = {
        async copy(text) {
            try { await navigator.clipboard.writeText(text); return true; }
            catch {
                const area = document.createElement('textarea');
                area.value = text;
                area.style.position = 'fixed';
                area.style.opacity = '0';
                document.body.appendChild(area);
                area.select();
                let done = false;
                try { done = document.execCommand('copy'); } catch { }
                area.remove();
                return done;
            }
        }
    };

    BitBlazorUI.AiBrowserTimeZone = { get() { try { return Intl.DateTimeFormat().resolvedOptions().timeZone; } catch { return null; } } };

    BitBlazorUI.AiMarkdownView = {
        follow(targetId) {
            const target = document.getElementById(targetId);
            if (!target) return;
            target.scrollIntoView({ behavior: 'smooth', block: 'center' });
            if (!target.hasAttribute('tabindex')) target.setAttribute('tabindex', '-1');
            target.focus({ preventScroll: true });
        }
    };

    // Artifact view: the expanded panel takes Escape; downloads are made from text.
    const panels = {};
    BitBlazorUI.AiArtifactView = {
        expand(panelId, dotnetObj) {
            BitBlazorUI.AiArtifactView.collapse(panelId);
            const handler = (e) => { if (e.key === 'Escape') safe(dotnetObj.invokeMethodAsync('OnFrameEscape')); };
            document.addEventListener('keydown', handler);
            panels[panelId] = () => document.removeEventListener('keydown', handler);
            const panel = document.getElementById(panelId);
            panel && panel.focus && panel.focus();
        },
        collapse(panelId) { const off = panels[panelId]; if (off) { off(); delete panels[panelId]; } },
        downloadText(name, text, mime) {
            const url = URL.createObjectURL(new Blob([text], { type: mime || 'text/plain' }));
            const link = document.createElement('a');
            link.href = url;
            link.download = name;
            document.body.appendChild(link);
            link.click();
            link.remove();
            setTimeout(() => URL.revokeObjectURL(url), 1000);
        }
    };

    // Voice input: live recognition (Web Speech API) or a recording handed to the server's transcriber.
    const voice = {};
    let voiceHandle = 0;
    const Recognition = window.SpeechRecognition || window.webkitSpeechRecognition;
    BitBlazorUI.AiVoiceInput = {
        isDictationSupported() { return !!Recognition; },
        isRecordingSupported() { return !!(navigator.mediaDevices && navigator.mediaDevices.getUserMedia && window.MediaRecorder); },
        startDictation(dotnetObj, language, id) {
            if (!Recognition) return 0;
            const recognition = new Recognition();
            recognition.continuous = true;
            recognition.interimResults = true;
            if (language) recognition.lang = language;
            recognition.onresult = (e) => {
                let final = '', interim = '';
                for (let i = e.resultIndex; i < e.results.length; i++) {
                    if (e.results[i].isFinal) final += e.results[i][0].transcript; else interim += e.results[i][0].transcript;
                }
                safe(dotnetObj.invokeMethodAsync('OnTranscriptReceived', final, interim));
            };
            recognition.onerror = (e) => safe(dotnetObj.invokeMethodAsync('OnDictationError', e.error || 'error'));
            recognition.onend = () => safe(dotnetObj.invokeMethodAsync('OnDictationEnded'));
            try { recognition.start(); } catch { return 0; }
            const handle = ++voiceHandle;
            voice[handle] = { recognition, id };
            return handle;
        },
        stopDictation(handle) {
            const state = voice[handle];
            if (!state) return;
            delete voice[handle];
            try { state.recognition.stop(); } catch { }
        },
        async startRecording(dotnetObj, maxDurationMs, silenceTimeoutMs) {
            let stream;
            try { stream = await navigator.mediaDevices.getUserMedia({ audio: true }); }
            catch (e) { return e && e.name === 'NotAllowedError' ? -1 : -2; }
            let recorder;
            try { recorder = new MediaRecorder(stream); } catch { stream.getTracks().forEach(t => t.stop()); return -3; }
            const handle = ++voiceHandle;
            const chunks = [];
            const state = voice[handle] = { recorder, stream, transcribe: true };
            recorder.ondataavailable = (e) => e.data && e.data.size && chunks.push(e.data);
            recorder.onstop = () => {
                stream.getTracks().forEach(t => t.stop());
                clearTimeout(state.timer);
                delete voice[handle];
                if (!state.transcribe) return;
                const blob = new Blob(chunks, { type: recorder.mimeType || 'audio/webm' });
                safe(dotnetObj.invokeMethodAsync('OnRecordingCompleted', DotNet.createJSStreamReference(blob), blob.type, blob.size));
            };
            recorder.start();
            if (maxDurationMs > 0) state.timer = setTimeout(() => recorder.state !== 'inactive' && recorder.stop(), maxDurationMs);
            return handle;
        },
        stopRecording(handle, transcribe) {
            const state = voice[handle];
            if (!state) return;
            state.transcribe = transcribe;
            if (state.recorder.state !== 'inactive') state.recorder.stop();
        }
    };

    // Read aloud: one shared audio element; play resolves when the reply has been read.
    let audio = null;
    let finish = null;
    BitBlazorUI.AiReadAloud = {
        prepare() { audio = audio || new Audio(); },
        async play(streamRef, contentType) {
            BitBlazorUI.AiReadAloud.prepare();
            const buffer = await streamRef.arrayBuffer();
            const url = URL.createObjectURL(new Blob([buffer], { type: contentType }));
            try {
                await new Promise((resolve, reject) => {
                    finish = resolve;
                    audio.onended = resolve;
                    audio.onerror = () => reject(new Error('The audio could not be played.'));
                    audio.src = url;
                    audio.play().catch(reject);
                });
            } finally {
                finish = null;
                URL.revokeObjectURL(url);
            }
        },
        stop() {
            if (audio) { audio.pause(); audio.removeAttribute('src'); }
            if (finish) finish();
        }
    };
})();
