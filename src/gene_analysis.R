# gene_analysis.R: the gene-level expression analysis that TACAnalysis runs (AnalysisType.GeneExp).
# Arguments (--name=value): attribute_matrix, design_matrix, [blocking_matrix], contrast_matrix, input_blob, output_file,
# out_cache_file, method (eBayes: moderated statistics; ANOVA: ordinary least squares), dabg_thresh,
# cond_percent_thresh (a fraction), [transcript_list].
# Writes the limma results as the HDF5 layout LimmaResultReader reads, and the analysed signals as a sample blob.
suppressMessages({ library(limma); library(rhdf5) })

read_args <- function() {
	opt <- list()
	for (a in commandArgs(trailingOnly = TRUE)) {
		m <- regmatches(a, regexec("^--([^=]+)=(.*)$", a))[[1]]
		if (length(m) == 3) opt[[m[2]]] <- gsub('^"|"$', "", m[3])
	}
	opt
}

# Sample blob: int32 magic, gene count, exon count, sample count, has DABG, int64 data start, the probeset ids and
# sample names (int32 length + characters), then float32 rows (a row a probeset, a value a sample): gene signals,
# exon signals, gene DABG, exon DABG.
read_blob <- function(path) {
	con <- file(path, "rb")
	on.exit(close(con))
	h <- readBin(con, "integer", 5, size = 4, endian = "little")
	readBin(con, "integer", 2, size = 4, endian = "little")
	read_strings <- function(n) vapply(seq_len(n), function(i) rawToChar(readBin(con, "raw", readBin(con, "integer", 1, size = 4, endian = "little"))), "")
	ids <- read_strings(h[2] + h[3])
	samples <- read_strings(h[4])
	n <- h[2] + h[3]
	values <- function() matrix(readBin(con, "numeric", n * h[4], size = 4, endian = "little"), nrow = n, byrow = TRUE, dimnames = list(ids, samples))
	signals <- values()
	list(genes = h[2], signals = signals, dabg = if (h[5] == 1) values() else NULL)
}

write_blob <- function(path, geneSignals, exonSignals = NULL, geneDabg = NULL, exonDabg = NULL) {
	con <- file(path, "wb")
	on.exit(close(con))
	ids <- c(rownames(geneSignals), rownames(exonSignals))
	samples <- colnames(geneSignals)
	hasDabg <- !is.null(geneDabg)
	writeBin(as.integer(c(457982139, nrow(geneSignals), NROW(exonSignals), ncol(geneSignals), hasDabg)), con, size = 4, endian = "little")
	start <- 28 + sum(4 + nchar(ids, "bytes")) + sum(4 + nchar(samples, "bytes"))
	writeBin(as.integer(c(start %% 2^32, start %/% 2^32)), con, size = 4, endian = "little")
	for (s in c(ids, samples)) {
		writeBin(nchar(s, "bytes"), con, size = 4, endian = "little")
		writeBin(charToRaw(s), con)
	}
	for (m in list(geneSignals, exonSignals, geneDabg, exonDabg)) {
		if (!is.null(m)) writeBin(as.vector(t(m)), con, size = 4, endian = "little")
	}
}

read_matrix <- function(path) {
	lines <- strsplit(readLines(path), "\t")
	m <- do.call(rbind, lapply(lines[-1], function(f) as.numeric(f[-1])))
	dimnames(m) <- list(vapply(lines[-1], `[`, "", 1), lines[[1]])
	m
}

read_attributes <- function(path) {
	lines <- strsplit(readLines(path), "\t")
	values <- do.call(rbind, lapply(lines[-(1:2)], function(f) f[-1]))
	list(types = lines[[1]], names = lines[[2]], values = matrix(values, ncol = length(lines[[1]])))
}

fold_change <- function(logFC) ifelse(logFC >= 0, 2^logFC, -2^(-logFC))

# Statistics of the contrasts cm (columns) of a fit: moderated (eBayes) or ordinary (ANOVA).
test_contrasts <- function(fit, cm, method) {
	fit2 <- eBayes(contrasts.fit(fit, cm))
	if (method == "ANOVA") {
		t <- fit2$coefficients / fit2$stdev.unscaled / fit2$sigma
		df <- fit2$df.residual
		p <- 2 * pt(-abs(t), df)
		F <- classifyTestsF(t, cor.matrix = cov2cor(fit2$cov.coefficients), fstat.only = TRUE)
		Fp <- pf(F, attr(F, "df1"), df, lower.tail = FALSE)
	} else {
		p <- fit2$p.value
		Fp <- fit2$F.p.value
	}
	list(coef = fit2$coefficients, p = as.matrix(p), Fp = as.vector(Fp))
}

# Weights of a group over the combinations, written as the dataset suffix ("1100"), all 1 when they are equal.
group_suffix <- function(w) {
	w <- abs(w)
	if (length(unique(w[w > 0])) == 1) w[w > 0] <- 1
	paste(w, collapse = "")
}

# Percent of the variance of each gene explained by each attribute, averaged over the genes.
percent_var <- function(E, attributes) {
	total <- rowSums((E - rowMeans(E))^2)
	vapply(seq_along(attributes$types), function(a) {
		x <- attributes$values[, a]
		x <- if (attributes$types[a] == "RealCovariate") as.numeric(x) else factor(x)
		fitted <- t(lm.fit(model.matrix(~x), t(E))$fitted.values)
		100 * mean(rowSums((fitted - rowMeans(E))^2) / total, na.rm = TRUE)
	}, 0)
}

opt <- read_args()
blob <- read_blob(opt$input_blob)
E <- blob$signals[seq_len(blob$genes), , drop = FALSE]
D <- if (is.null(blob$dabg)) NULL else blob$dabg[seq_len(blob$genes), , drop = FALSE]
if (!is.null(opt$transcript_list)) {
	keep <- rownames(E) %in% readLines(opt$transcript_list)[-1]
	E <- E[keep, , drop = FALSE]
	if (!is.null(D)) D <- D[keep, , drop = FALSE]
}
if (nrow(E) == 0) stop("no probesets to analyse")

attributes <- read_attributes(opt$attribute_matrix)
design <- read_matrix(opt$design_matrix)
cm <- read_matrix(opt$contrast_matrix)
method <- if (is.null(opt$method)) "eBayes" else opt$method
dabgThresh <- as.numeric(opt$dabg_thresh)
percentThresh <- as.numeric(opt$cond_percent_thresh)

# batch effects and covariates join the model; the contrasts do not weigh them
X <- design
for (a in which(attributes$types %in% c("NonqueryFixed", "RealCovariate"))) {
	x <- attributes$values[, a]
	extra <- if (attributes$types[a] == "RealCovariate") matrix(as.numeric(x)) else model.matrix(~factor(x))[, -1, drop = FALSE]
	if (ncol(extra) > 0) X <- cbind(X, extra[, , drop = FALSE])
}
X <- X[, qr(X)$pivot[seq_len(qr(X)$rank)], drop = FALSE]
block <- which(attributes$types == "NonqueryRandom")
fit <- if (length(block) > 0) {
	b <- attributes$values[, block[1]]
	lmFit(E, X, block = b, correlation = duplicateCorrelation(E, X, block = b)$consensus.correlation)
} else lmFit(E, X)
C <- matrix(0, ncol(X), ncol(cm), dimnames = list(NULL, colnames(cm)))
C[match(rownames(cm), colnames(X)), ] <- cm
C[is.na(C)] <- 0
# each side of a contrast is a mean of its combinations
Cn <- apply(C, 2, function(v) ifelse(v > 0, v / sum(v[v > 0]), ifelse(v < 0, v / sum(-v[v < 0]), 0)))
Cn <- matrix(Cn, nrow(C), dimnames = dimnames(C))
res <- test_contrasts(fit, Cn, method)

Eout <- if (any(attributes$types == "NonqueryFixed")) {
	batch <- attributes$values[, attributes$types == "NonqueryFixed", drop = FALSE]
	removeBatchEffect(E, batch = batch[, 1], batch2 = if (ncol(batch) > 1) batch[, 2] else NULL, design = design)
} else E

out <- opt$output_file
unlink(out)
h5createFile(out)
for (g in c("general", "sample", colnames(cm))) h5createGroup(out, g)
h5write(rownames(E), out, "general/gene_names")
h5write(res$Fp, out, "general/ftest_pval")
h5write(p.adjust(res$Fp, "BH"), out, "general/ftest_pval_adj")
for (k in seq_len(ncol(cm))) {
	h5write(fold_change(res$coef[, k]), out, paste0(colnames(cm)[k], "/fold_change"))
	h5write(res$p[, k], out, paste0(colnames(cm)[k], "/contrast_pval"))
	h5write(p.adjust(res$p[, k], "BH"), out, paste0(colnames(cm)[k], "/contrast_pval_adj"))
}

write_group <- function(w) {
	suffix <- group_suffix(w)
	name <- paste0("sample/group_ave_", suffix)
	if (any(h5ls(out)$name == paste0("group_ave_", suffix))) return()
	samples <- rowSums(design[, w != 0, drop = FALSE]) > 0
	h5write(rowMeans(Eout[, samples, drop = FALSE]), out, name)
	h5write(apply(Eout[, samples, drop = FALSE], 1, sd), out, paste0("sample/group_sdev_", suffix))
	expressed <- if (is.null(D)) rep(1L, nrow(E)) else as.integer(rowMeans(D[, samples, drop = FALSE] < dabgThresh) >= percentThresh)
	h5write(expressed, out, paste0("sample/group_expressed_", suffix))
}
for (k in seq_len(ncol(cm))) {
	v <- cm[, k]
	write_group(ifelse(v > 0, v, 0))
	write_group(ifelse(v < 0, v, 0))
}

# factors of more than two levels: a group a level and the F-test among the levels
for (a in which(attributes$types == "QueryFixed")) {
	x <- attributes$values[, a]
	levels <- unique(x)
	if (length(levels) <= 2) next
	combos <- sapply(levels, function(l) as.integer(colSums(design[x == l, , drop = FALSE]) > 0))
	for (l in seq_along(levels)) write_group(combos[, l])
	L <- matrix(0, ncol(X), length(levels) - 1)
	means <- apply(combos, 2, function(v) v / sum(v))
	for (l in 2:length(levels)) L[match(colnames(design), colnames(X)), l - 1] <- means[, l] - means[, 1]
	L[is.na(L)] <- 0
	Fp <- test_contrasts(fit, L, method)$Fp
	h5write(Fp, out, paste0("general/factor_ftest_pval_Attribute_", a - 1))
	h5write(p.adjust(Fp, "BH"), out, paste0("general/factor_ftest_pval_adj_Attribute_", a - 1))
}

h5write(percent_var(Eout, attributes), out, "sample/percent_var_explained")
h5write(percent_var(E, attributes), out, "sample/percent_var_explained_raw")
H5close()

write_blob(opt$out_cache_file, Eout, geneDabg = D)
